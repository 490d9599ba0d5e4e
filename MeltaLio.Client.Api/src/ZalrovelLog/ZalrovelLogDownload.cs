/*
 * Gathers log files into a zip archive and serves it back in fixed-size chunks. CompressLogs
 * creates a unique Log_<guid> folder under the temp Cache folder, writes a marker file next to the
 * future zip and starts a background task. That task copies the matching log files into the
 * folder, zips them into armalogs.zip, deletes the copies and finally removes the marker. The
 * caller keeps the returned folder path and passes it to DownloadLogs with a growing offset. Once
 * DownloadLogs returns an empty chunk, the whole folder is deleted.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using MeltaLio.Client.Api;
using ICSharpCode.SharpZipLib.Zip;
using MeltaLio.Common.Functions;

namespace MeltaLio.Client.Api.ZalrovelLog
{
    class ZalrovelLogDownload
    {
        /// <summary>
        /// 1,024,000 bytes, used both as the zip copy buffer and as the largest chunk DownloadLogs
        /// returns per call.
        /// </summary>
        private const int BufferSize = 1024000;
        private string ServiceName = "Zalrovel Log Download";
        /// <summary>
        /// Retries the copy once per second while IOException is thrown, taking 1000 ms off the
        /// budget each time. With 10000 ms that allows about ten attempts. When the budget runs
        /// out, the method returns without copying and without raising an error, and a zero or
        /// negative timeout makes no attempt at all.
        /// </summary>
        private void safeCopy(string src, string dst, int timeout)
        {
            while (timeout > 0)
            {
                try
                {
                    File.Copy(src, dst);
                }
                catch (IOException)
                {
                    System.Threading.Thread.Sleep(1000);
                    timeout -= 1000;
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// Works in three phases: copy, zip, delete. The zip is built from the copies in
        /// OutputDirectoryPath, not from the live log files.
        /// </summary>
        private void CompressDirectory(string LogDirectoryPath, string OutputDirectoryPath, int CompressionLevel, string SearchPattern, string OutputZipPath)
        {
            foreach (string srcorigin in Directory.GetFiles(LogDirectoryPath, SearchPattern))
            {
                var DataFile = Path.GetFileName(srcorigin);
                // The format places the separator between folder and file name, so "dir" and
                // "a.log" become "dir/a.log".
                var dstorigin = String.Format("{0}{2}{1}", OutputDirectoryPath, DataFile, Path.DirectorySeparatorChar);
                MeltaLio.Common.Logging.Log.Info(ServiceName, "Zalrovel Log Compression", "Copying file '{0}' to '{1}'", DataFile, dstorigin);
                safeCopy(srcorigin, dstorigin, 10000);
      
            }

            // Lists the output folder again, so whatever matches the pattern there after copying
            // is archived, not just the files copied in this call.
            string[] filenames = Directory.GetFiles(OutputDirectoryPath, SearchPattern);
            using (ZipOutputStream OutputStream = new ZipOutputStream(File.Create(OutputZipPath)))
            {
                try
                {
                    OutputStream.SetLevel(CompressionLevel);
                    byte[] StreamBuffer = new byte[BufferSize];

                    foreach (string filename in filenames)
                    {
                        MeltaLio.Common.Logging.Log.Info(ServiceName, "Zalrovel Log Compression", "Compressing file '{0}'", filename);
                        ZipEntry AddEntry = new ZipEntry(Path.GetFileName(filename));
                        AddEntry.DateTime = DateTime.Now;
                        OutputStream.PutNextEntry(AddEntry);
                        using (FileStream InputStream = File.OpenRead(filename))
                        {
                            int SourceBytes;
                            // Reads until Read returns 0, so the last pass writes zero bytes and
                            // adds nothing.
                            do
                            {
                                SourceBytes = InputStream.Read(StreamBuffer, 0, StreamBuffer.Length);
                                OutputStream.Write(StreamBuffer, 0, SourceBytes);
                            }
                            while (SourceBytes > 0);
                        }
                    }   
                }
                catch (Exception ex)
                {
                    MeltaLio.Common.Logging.Log.Exception(ServiceName, ex);
                }
                finally
                {
                    // Finish writes the zip central directory, and without it the archive cannot
                    // be opened.
                    OutputStream.Finish();
                    OutputStream.Close();
                }
            }

            // Delete Files
            foreach (string filename in Directory.GetFiles(OutputDirectoryPath, SearchPattern))
            {
                try
                {
                    MeltaLio.Common.Logging.Log.Info(ServiceName, "Zalrovel Log Compression", "Removing backup file '{0}'", filename);
                    File.Delete(filename);
                }
                catch (Exception ex)
                {
                    MeltaLio.Common.Logging.Log.Exception(ServiceName, ex);
                }
            }
        }

        /// <summary>
        /// Returns the folder path at once, while compression runs on a thread-pool task. The zip
        /// may not exist yet when the caller receives the path.
        /// </summary>
        public String CompressLogs()
        {
            int CompressionLevel = 9;

            string FolderFilePath = PathUtils.GetZalrovelLogPath();
            var dirpath = String.Format("{0}{1}{2}", PathUtils.GetZalrovelTempPath(), Path.DirectorySeparatorChar, "Cache");
            // A new GUID per call keeps concurrent or repeated requests from sharing a folder.
            string OutputFilePath = String.Format("{0}{2}Log_{1}", dirpath, Guid.NewGuid().ToString(), Path.DirectorySeparatorChar);
            string SearchPath = PathUtils.GetZalrovelLogSearchPath();
            string OutputZipPath = String.Format("{0}{2}{1}", OutputFilePath, "armalogs.zip", Path.DirectorySeparatorChar);
            MeltaLio.Common.Logging.Log.Info(ServiceName, "Zalrovel Log Compression", "Creating folder", OutputFilePath);
            Directory.CreateDirectory(OutputFilePath);
            
           
            // The marker (armalogs.zip.info) exists from before the task starts until the task's
            // finally block, so its presence means compression has not finished.
            string markerFile = String.Format("{0}.info", OutputZipPath);
            MeltaLio.Common.Logging.Log.Info(ServiceName, "Zalrovel Log Compression", "Writing marker file", markerFile);
            File.WriteAllText(markerFile, "started");
            
            var task = new Task(
                () => {
                    try
                    {
                        CompressDirectory(FolderFilePath, OutputFilePath, CompressionLevel, SearchPath, OutputZipPath);
                    }
                    catch (Exception ex)
                    {
                        MeltaLio.Common.Logging.Log.Exception("Zalrovel Log Compression", ex);
                    }
                    finally
                    {
                        MeltaLio.Common.Logging.Log.Info(ServiceName, "Zalrovel Log Compression", "Removing marker file", markerFile);
                        // ensure zip file is present                   
                        int retries = 0;
                        int delay = 1000;
                        // Sleeps 1000, 2000 and then 4000 ms (delay doubles after each wait)
                        // before giving up, so it waits up to 7 seconds in total. It leaves early
                        // as soon as the zip appears.
                        do
                        {
                            if (File.Exists(OutputZipPath))
                            {
                                break;
                            }
                            System.Threading.Thread.Sleep(delay);
                            delay *= 2;
                            retries++;
                        } while (retries < 3);
                        if (!File.Exists(OutputZipPath))
                        {
                            MeltaLio.Common.Logging.Log.Error(ServiceName, "Zalrovel Log Compression", "Zip file is still not available. File:{0}", OutputZipPath);
                        }
                        // The marker is deleted whether compression succeeded or not, so an absent
                        // marker does not prove the zip exists.
                        File.Delete(markerFile);
                    }
                });
            task.Start();
            return OutputFilePath;
        }



        /// <summary>
        /// Rejects null or empty names. GetFullPath resolves relative segments such as "..", so a
        /// path that escapes Cache is normalised before the case-insensitive prefix test.
        /// </summary>
        private static bool IsInCacheFolder(string folderName)
        {
            if (String.IsNullOrEmpty(folderName))
            {
                return false;
            }
            string cacheRoot = Path.GetFullPath(String.Format("{0}{1}{2}", PathUtils.GetZalrovelTempPath(), Path.DirectorySeparatorChar, "Cache"))
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Trailing separators are trimmed, so the cache root itself does not match.
            string fullPath = Path.GetFullPath(folderName).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return fullPath.StartsWith(cacheRoot, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns up to BufferSize bytes starting at Pos. The caller advances Pos by the returned
        /// length. For a 2,500,000-byte zip, offsets 0, 1,024,000 and 2,048,000 return 1,024,000,
        /// 1,024,000 and 452,000 bytes, and offset 2,500,000 returns an empty array, which deletes
        /// the folder.
        /// </summary>
        public byte[] DownloadLogs(string FolderName, int Pos)
        {
            byte[] Buffer = null;

            try
            {
                if (!IsInCacheFolder(FolderName))
                {
                    MeltaLio.Common.Logging.Log.Error(ServiceName, "DownloadLogs", "Log folder is not inside the cache folder. Aborting download. Folder: {0}", FolderName);
                    // Buffer is still null on this return, so the finally block does not delete
                    // anything outside the cache.
                    return new byte[0];
                }

                string OutputZipPath = String.Format("{0}{2}{1}", FolderName, "armalogs.zip", Path.DirectorySeparatorChar);

                MeltaLio.Common.Logging.Log.Info(ServiceName, "DownloadLogs", "Uploading file '{0}' starting at {1} byte", OutputZipPath,Pos);

                if (File.Exists(OutputZipPath))
                {
                    using (FileStream SourceStream = new FileStream(OutputZipPath, FileMode.Open, FileAccess.Read))
                    {
                        using (var chunkStream = new MemoryStream())
                        {
                            // An offset at or past the end leaves the stream empty, giving a
                            // zero-length chunk that marks the end of the download.
                            if (Pos < SourceStream.Length)
                            {
                                SourceStream.Position = Pos;

                                var buffer = new byte[BufferSize];

                                int bytes;
                                // A single Read may return fewer bytes than requested, and that
                                // shorter chunk is returned as is.
                                if ((bytes = SourceStream.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    chunkStream.Write(buffer, 0, bytes);
                                }
                            }
                            Buffer = chunkStream.ToArray();
                        }
                    }
                }
                else
                {
                    MeltaLio.Common.Logging.Log.Error(ServiceName, "DownloadLogs", "Zip file doesn't exists. Aborting download. Zip file: {0}", OutputZipPath);
                    Buffer = new byte[0];
                }

            }
            catch (Exception e)
            {
                // After an exception Buffer stays null, so the method returns null and the folder
                // is kept.
                MeltaLio.Common.Logging.Log.Exception(ServiceName, e);
            }
            finally
            {
                // Only an empty, non-null result triggers cleanup: the end of data or a missing
                // zip removes the whole folder recursively.
                if(Buffer != null && Buffer.Length == 0)
                {
                    if (Directory.Exists(FolderName))
                    {
                        MeltaLio.Common.Logging.Log.Info(ServiceName, "DownloadLogs", "Deleting Log folder: {0}", FolderName);
                        Directory.Delete(FolderName, true);
                    }
                    else
                    {
                        MeltaLio.Common.Logging.Log.Info(ServiceName, "DownloadLogs", "Log folder doesn't exists - {0} ", FolderName);
                    }
                }
            }

            return Buffer;
        }
    }
}
