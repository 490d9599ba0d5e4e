using System;
using System.IO;
using System.Threading;
using MeltaLio.Common.Logging;
using MeltaLio.Common.Machine.Licence;

namespace MeltaLio.Client.Api.Config
{
    /// <summary>
    /// Watches the account directory for a dropped licence.change file, imports it and then deletes
    /// it.
    /// </summary>
    public class LicenceFile : IDisposable
    {
        private const string cFileName = "licence.change";
        /// <summary>
        /// In seconds. Together with the 100 ms delay this allows roughly 50 read attempts before
        /// giving up.
        /// </summary>
        private const double cMaximumRetryPeriod = 5; // maximum attempt to read file and import code for 5 seconds after flag is detected then give up and move on
        private const int cRetryDelay = 100;
        private FileSystemWatcher gWatcher;
        public delegate void LicenceChangedDelegate(MeltaLio.Common.Machine.Licence.LicenceCode licence);
        private LicenceChangedDelegate gLicenceChanged;

        public LicenceFile(LicenceChangedDelegate licenceChangedDelegate)
        {
            gLicenceChanged = licenceChangedDelegate; // to send data to API

            // Must watch for the file flag, fileswatcher means it is not idle waiting for detect changes to the dir
            // It's more complex but it's a 1 line reaction to detection, wait for detect inside thread means sleeping/polling continuously
            gWatcher = new FileSystemWatcher(Path.GetDirectoryName(Account.GetPath()), cFileName);
            gWatcher.Created += new FileSystemEventHandler(gWatcher_Created);
            // A file written over one left behind raises no Created, only Changed.
            gWatcher.Changed += new FileSystemEventHandler(gWatcher_Created);
            gWatcher.EnableRaisingEvents = true;

            // Check we don't already have it
            string path = Path.GetDirectoryName(Account.GetPath());
            path = Path.Combine(path, cFileName);
            if (File.Exists(path))
                readLicenceFile(path);
        }

        private void gWatcher_Created(object sender, FileSystemEventArgs e)
        {
            // One write can raise several events, on several threads: they are taken one at a
            // time, and one that comes after the file was imported and deleted finds it gone.
            lock (gWatcher)
            {
                // Read the data
                if (File.Exists(e.FullPath))
                    readLicenceFile(e.FullPath);
            }
        }

        /// <summary>
        /// Runs synchronously on the caller's thread, which is the constructor or the watcher
        /// thread, and can block for up to about 5 seconds.
        /// </summary>
        private void readLicenceFile(string path)
        {
            DateTime startTime = DateTime.Now;
            while (true)
            {
                // Successfully read the code, just quit now
                if (processLicenceFile(path))
                    break;

                // Timeout after 5 seconds, let's move on
                if ((DateTime.Now - startTime).TotalSeconds > cMaximumRetryPeriod)
                {
                    Log.Error("Licence File", "Changed", "Could not read licence file");
                    break;
                }

                // Give IO time to unlock the file
                Thread.Sleep(cRetryDelay);
            }
        }

        /// <summary>
        /// Try to open file and read code, valited code, if valid fire event and delete file and return true, else retun false now matter waht happens
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private bool processLicenceFile(string path)
        {
            try
            {
                // Read all the data
                string code = File.ReadAllText(path);

                // Convert it into an object
                if (LicenceCode.Validate(code) == LicenceCode.EnumValidateCode.Ok)
                {
                    LicenceCode lc = new LicenceCode(code);

                    // Fire off new account
                    if (gLicenceChanged != null)
                        gLicenceChanged(lc);

                    // Delete the file so we don't reprocess again
                    File.Delete(path);

                    return true;
                }
                return false;
            }
            catch (IOException)
            {
                // Only IOException is caught. Other exceptions, such as access denied, propagate
                // out of the retry loop.
                return false;
            }
        }

        public void Dispose()
        {
            gWatcher.Created -= new FileSystemEventHandler(gWatcher_Created);
            gWatcher.Changed -= new FileSystemEventHandler(gWatcher_Created);
            gWatcher.EnableRaisingEvents = false;
            gWatcher.Dispose();
        }

        public static void Write(string code)
        {
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(Account.GetPath()), cFileName), code);
        }
    }
}
