/*
 * Asks the server for a client update and, if one is sent, installs it. Check subscribes to the
 * connection's message event and sends a CheckClientUpdate carrying the current version, bitness
 * and OS. A MachineCheckClientUpdate reply ends the check through done. ReturnClientUpdate replies
 * arrive as chunks that are appended to a temporary package file. Once the final chunk is written
 * without an I/O error, the package goes to a per-OS install routine. updateStatusChange mirrors
 * progress onto the XDSApi flags.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;

using static MeltaLio.Common.Functions.Platform;
using MeltaLio.Common.Machine.Messaging;
using MeltaLio.Common.Messaging;
using MeltaLio.Common.Messaging.Info.Machine;
using MeltaLio.Common.Logging;
using MeltaLio.Common.Functions;
using MeltaLio.Client.Api.Channel;


namespace MeltaLio.Client.Api.Software
{

    public class UpdateCheck
    {
        /// <summary>
        /// Only Started, FileComplete and Done change anything in updateStatusChange; SentCheck and
        /// Downloading are not used in this class.
        /// </summary>
        public enum UpdateCheckStatus
        {
            Started, SentCheck, Downloading, FileComplete, Done
        }

        private const string cTempUpdateFile = "zalsariaupdate.bin";

        private XDSApi gApi;
        private OS gOs = OS.Unknown;
        private Connection gConn;
        private Version gCurrentVersion;
        /// <summary>
        /// Open while chunks are being written, and null before the first chunk, after the final
        /// one, and after done.
        /// </summary>
        private System.IO.Stream gMsiFileStream;
        /// <summary>
        /// Set to true once the check is sent and to false on an I/O error while writing; a false
        /// value blocks the install after the final chunk.
        /// </summary>
        private bool gOk;
        /// <summary>
        /// A running kilobyte total used only for the progress log.
        /// </summary>
        private long gSize;
        /// <summary>
        /// Holds the mktemp folder on Mac and Linux. It is cleared whenever a new download file is
        /// opened, so each download gets a new folder.
        /// </summary>
        private string gTempPath;

        public UpdateCheck()
        {
            gOs = Platform.GetOS();
        }
        public void Check(XDSApi api, Connection c, Version ver)
        {
            gApi = api;
            updateStatusChange(UpdateCheckStatus.Started);
            gConn = c;
            gSize = 0;
            gCurrentVersion = ver;
            // Subscribes before sending so the reply reaches this handler; done removes the
            // handler again.
            gConn.IMessageArrived += gConn_IMessageArrived;
            CheckClientUpdate info = new CheckClientUpdate();
            info.ClientApiVersion = gCurrentVersion;
            info.TargetPlatform = getTargetPlatform();
            info.Os = gOs;
            gConn.Send(DataHeader.DataType.IMsgAes, info);
            gOk = true;
        }
        public void Stop(string reason)
        {
            Log.Info("Update", "Stop", "Stopping update check. Reason:{0}", reason);
            done();
        }

        /// <summary>
        /// Mac always reports "64". Elsewhere the pointer size decides (for example, an IntPtr.Size
        /// of 8 gives 64), and any unexpected size falls back to "32".
        /// </summary>
        private string getTargetPlatform()
        {
            if (gOs == OS.Mac)
                return "64";

            switch (IntPtr.Size * 8)
            {
                case 32:
                    return "32";
                case 64:
                    return "64";
                default:
                    return "32";
            }
        }

        /// <summary>
        /// Other message types are ignored, and the handler stays attached until done runs.
        /// </summary>
        void gConn_IMessageArrived(IMsgTransport m)
        {
            MeltalioLogger.log(m, MeltalioLogger.MessageDirection.In);

            switch (m.MsgType)
            {
                case IMsgType.MachineCheckClientUpdate:
                    done();
                    break;
                case IMsgType.MachineRetClientUpdate:
                    processRetClientUpdate(m);
                    break;
            }
        }

        private void processRetClientUpdate(IMsgTransport m)
        {
            ReturnClientUpdate ret = new ReturnClientUpdate();
            ret.Deserialize(m.Payload);

            // Uses integer division, so each chunk adds whole kilobytes rounded down. For example,
            // a 1500-byte chunk adds 1 and a 900-byte chunk adds 0.
            gSize += ret.Bin.Length / 1024;

            Log.Info("Update", "Client download", "Downloading setup .. {1} {0} kb", gSize, cTempUpdateFile);
            try
            {
                // The first chunk of a download creates the folder and the file, and
                // FileMode.Create truncates any earlier file of the same name. Clearing gTempPath
                // first forces a new mktemp folder.
                if (gMsiFileStream == null)
                {
                    gTempPath = null;
                    if (!Directory.Exists(tempPackagePath))
                        Directory.CreateDirectory(tempPackagePath);

                    gMsiFileStream = File.Open(Path.Combine(tempPackagePath, cTempUpdateFile), FileMode.Create);
                }
                if (gMsiFileStream != null)
                    gMsiFileStream.Write(ret.Bin, 0, ret.Bin.Length);
                // The final chunk closes the file so the installer reads the complete package.
                if (ret.Done)
                    closeTempFile();
            }
            catch (System.IO.IOException e)
            {
                Log.Exception("Update", e);
                gOk = false;
            }

            // Installs only after the final chunk and only if no write failed; otherwise nothing
            // runs.
            if (ret.Done && gOk)
            {
                updateStatusChange(UpdateCheckStatus.FileComplete);
                startUpdate();
            }
        }
        private void closeTempFile()
        {
            if (gMsiFileStream != null)
            {
                gMsiFileStream?.Close();
                gMsiFileStream = null;
            }
        }

        private string tempPackagePath
        {
            get
            {
                // Windows uses a fixed folder under the common application data path; any OS not
                // listed gets "".
                switch (gOs)
                {
                    case OS.Windows:
                        return Path.Combine(PathUtils.GetCommonApplicationDataPath(), "ZalsaRia");
                    case OS.Mac:
                    case OS.Linux:
                        // A private folder (mode 700, a name no one can guess) that mktemp makes
                        // anew for each download.
                        if (gTempPath == null)
                        {
                            ProcessStartInfo info = new ProcessStartInfo("mktemp", "-d /tmp/ZalsaRia.XXXXXX");
                            info.UseShellExecute = false;
                            info.RedirectStandardOutput = true;
                            // Takes the folder path from mktemp's first output line. No output
                            // raises IOException, which processRetClientUpdate catches and turns
                            // into gOk false.
                            using (Process proc = Process.Start(info))
                                gTempPath = proc.StandardOutput.ReadLine() ?? throw new IOException("mktemp made no folder");
                        }
                        return gTempPath;

                }
                return "";
            }
        }

        private void startUpdate()
        {
            // Any exception from the per-OS routine is logged and stops here, so it never reaches
            // the message handler.
            try
            {
                switch (gOs)
                {
                    case OS.Windows:
                        runUpdateWindows();
                        break;
                    case OS.Mac:
                        runUpdateMac();
                        break;
                    case OS.Linux:
                        runUpdateLinux();
                        break;
                }
            }
            catch (Exception e)
            {
                Log.Exception("Update", e);
            }
        }

        private void runUpdateWindows()
        {
            // Looks for both updater executables beside the running assembly and uses the agent
            // variant when it is present.
            string setupPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ZalsaRia.Client.Windows.Update.exe");
            string setupPathAgent = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ZalsaRia.Client.Windows.AgentUpdate.exe");

            string exePath = string.Empty;
            if (File.Exists(setupPathAgent))
                exePath = setupPathAgent;
            else
                exePath = setupPath;
                        
            Log.Info("Update", "Setup", "Executing '{0}' to complete the setup ", exePath);
            Process up = new Process();
            up.StartInfo.UseShellExecute = false;
            up.StartInfo.RedirectStandardOutput = true;
            up.StartInfo.RedirectStandardError = true;
            up.StartInfo.CreateNoWindow = true;
            up.StartInfo.FileName = exePath;
            // Passes the file name, the package folder and the installed product code as three
            // quoted arguments. The process is started without waiting for it.
            up.StartInfo.Arguments = String.Format(" \"{0}\" \"{1}\" \"{2}\" ",
                        cTempUpdateFile, tempPackagePath, Uninstall.getMeltaLioGuid());
            up.Start();            
        }

        private void runUpdateLinux()
        {
            Console.WriteLine("Updating {0}", tempPackagePath);

            string updateFile = Path.Combine(tempPackagePath, cTempUpdateFile);

            // clear directory first
            string[] dirs = Directory.GetDirectories(tempPackagePath);
            // Removes only subfolders, leaving the downloaded file in place for tar to extract.
            for (int i = 0; i < dirs.Length; i++)
            {
                Directory.Delete(dirs[i], true);
            }

            Log.Info("Update", "Setup", "Extracting '{0}' to '{1}' to complete the setup ", updateFile, tempPackagePath);
            string args = string.Format("-c 'tar -xf {0} -C {1}'", updateFile, tempPackagePath);

            // block till done
            using (Process proc = Process.Start("/bin/sh", args))
            {                
                proc.WaitForExit();
            }
            // make sure to wait a bit
            System.Threading.Thread.Sleep(3000);

            // A format string reused for the three chmod lines of the generated script.
            args = "sudo chmod u+x {0}/{1}";
            // The generated script makes the extracted install, uninstall and update files
            // executable, changes into the package folder and runs update with sudo.
            string[] lines = new string[] {
                "#!/bin/sh",
                String.Format(args, tempPackagePath, "install"),
                String.Format(args, tempPackagePath, "uninstall"),
                String.Format(args, tempPackagePath, "update"),
                String.Format("cd {0}", tempPackagePath),
                String.Format("sudo {0}/{1}", tempPackagePath, "update"),
                String.Format("")
            };

            // Any earlier setup script is deleted before the new lines are written.
            string setupPath = Path.Combine(tempPackagePath, "setup");
            if (File.Exists(setupPath))
                File.Delete(setupPath);
            
            File.WriteAllLines(setupPath, lines);

            args = string.Format("-c \"sudo chmod u+x {0}\"", setupPath);
            ProcessStartInfo processInfo = new ProcessStartInfo("/bin/sh", args);
            processInfo.CreateNoWindow = true;
            // block till done
            using (Process proc = Process.Start(processInfo))
            {
                proc.WaitForExit();
            }
            // make sure to wait a bit
            System.Threading.Thread.Sleep(3000);

            // Runs the generated script through the shell and waits for it to finish.
            args = string.Format("-c \"sudo {0}\"", setupPath);
            Log.Info("Update", "Setup", "Starting Update.");
            Log.Info("Update", "Setup", string.Format("running {0}.", args));

            ProcessStartInfo upInfo = new ProcessStartInfo("/bin/sh", args);
            upInfo.CreateNoWindow = true;
            // block till done
            using (Process proc = Process.Start(upInfo))
            {
                proc.WaitForExit();
            }
        }

        private void runUpdateMac()
        {
            string updateFile = Path.Combine(tempPackagePath, cTempUpdateFile);
            // The downloaded file is renamed to a .pkg name before installer runs, and any earlier
            // file with that name is removed first.
            string pkgFile = Path.Combine(tempPackagePath, "ZalsaRiaUpdate.pkg");
            if (File.Exists(pkgFile))
                File.Delete(pkgFile);

            string args = string.Format("-c 'mv {0} {1}'", updateFile, pkgFile);
            ProcessStartInfo procInfo = new ProcessStartInfo("/bin/sh", args);
            procInfo.UseShellExecute = false;
            procInfo.RedirectStandardOutput = true;
            using (Process proc = Process.Start(procInfo))
            {
                proc.WaitForExit();
                string strOut = proc.StandardOutput.ReadToEnd();
                Log.Info("Update", "Moving package file. ", "{0}", strOut);
            }

            //move done need to sleep for a bit
            System.Threading.Thread.Sleep(3000);

            // The trailing & puts installer in the background, so the shell exits at once and
            // WaitForExit returns.
            string updateCommand = String.Format("installer -pkg {0} -target / &", pkgFile);
            args = string.Format("-c '{0}'", updateCommand);
            ProcessStartInfo upProcInfo = new ProcessStartInfo("/bin/sh", args);
            upProcInfo.UseShellExecute = false;
            upProcInfo.RedirectStandardOutput = true;

            // must have return control to client so client can stop ZalsaRia environment before updating.
            using (Process proc = Process.Start(upProcInfo))
            {
                proc.WaitForExit();
                string strOut = proc.StandardOutput.ReadToEnd();
                Log.Info("Update", "Setup", "{0}", strOut);
            }
        }

        /// <summary>
        /// Can run more than once, because Stop and a MachineCheckClientUpdate reply both call it.
        /// Each step tolerates a repeat: removing an absent handler does nothing, and closeTempFile
        /// checks for null.
        /// </summary>
        private void done()
        {
            Log.Info("Update", "Version check", "Version check completed");

            if (gConn != null)
                gConn.IMessageArrived -= gConn_IMessageArrived;

            updateStatusChange(UpdateCheckStatus.Done);
            closeTempFile();
        }

        /// <summary>
        /// Does nothing until Check has set gApi, so a Stop before Check leaves the api flags
        /// unchanged.
        /// </summary>
        private void updateStatusChange(UpdateCheckStatus currStatus)
        {
            if (gApi != null)
            {
                switch (currStatus)
                {
                    case UpdateCheckStatus.Started:
                        gApi.UpdateCheckActive = true;
                        break;
                    case UpdateCheckStatus.FileComplete:
                        gApi.IsUpdateAvailable = true;
                        break;
                    case UpdateCheckStatus.Done:
                        gApi.UpdateCheckActive = false;
                        break;
                }
            }
        }
    }
}
