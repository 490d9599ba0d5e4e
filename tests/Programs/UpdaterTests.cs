/*
 * Runs the Update and AgentUpdate executables under mono, each in its own working folder that
 * holds a package file. A msiexec script is placed first on PATH, and MSIEXEC_EXIT_CODE sets its
 * exit code. The assertions read upgrade.log, written by the updaters, and the uninstall.log and
 * install.log files, whose first line shows each argument msiexec received in brackets. The last
 * test instead runs the service's update check through XDSApi against StandInServer, using a tar
 * package whose update script records the folder it runs in.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using MeltaLio.Client.Api;
using Tests.Server;
using Xunit;

namespace Tests.Programs
{
    // The updaters (Update, AgentUpdate) run as exes under mono, with the msiexec stand-in (stubs/msiexec) first on PATH.
    public class UpdaterTests : IDisposable
    {
        static readonly string Bin = Path.GetDirectoryName(typeof(UpdaterTests).Assembly.Location);
        /// <summary>
        /// The space in the folder name checks that paths with spaces survive the quoting of every
        /// command line.
        /// </summary>
        readonly string work = Path.Combine(Path.GetTempPath(), "upd " + Guid.NewGuid().ToString("N"));

        public UpdaterTests()
        {
            Directory.CreateDirectory(work);
            File.WriteAllText(Path.Combine(work, "zalsariaupdate.bin"), "package");
        }

        public void Dispose() => Directory.Delete(work, true);

        /// <summary>
        /// Returns standard output, and requires the updater itself to exit with 0 even when
        /// msiexec is told to report another code.
        /// </summary>
        string Run(string exe, string arguments, string exitCode = "0")
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, exe) + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // Putting the stub folder first makes msiexec resolve to the script. The rest of PATH
            // is kept, so other commands still resolve.
            start.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(Bin, "..", "stubs", "msiexec")) + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            start.EnvironmentVariables["MSIEXEC_EXIT_CODE"] = exitCode;
            using (Process p = Process.Start(start))
            {
                // Output is read to the end before WaitForExit, so the child cannot block on a
                // full pipe while the parent waits.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                return output;
            }
        }

        string Read(string name) => File.ReadAllText(Path.Combine(work, name));

        [Fact]
        public void UpdateUninstallsThenInstallsAndLogsBothRuns()
        {
            // The third argument reaches the updater as {AB"CD}, with a quote inside the product
            // code.
            Run("ZalsaRia.Client.Windows.Update.exe", "zalsariaupdate.bin \"" + work + "\" \"{AB\\\"CD}\"");

            string log = Read("upgrade.log");
            Assert.Contains("Parameters : zalsariaupdate.bin " + work + " {AB\"CD}", log);
            // The logged uninstall command shows the code with the quote removed, quoted as a
            // single argument.
            Assert.Contains("Running Uninstaller : msiexec /x \"{ABCD}\" /quiet /norestart /log \"" + Path.Combine(work, "uninstall.log") + "\"", log);
            Assert.Contains("Running Installer : msiexec /i \"" + Path.Combine(work, "zalsariaupdate.bin") + "\"", log);
            Assert.True(log.IndexOf("Running Uninstaller") < log.IndexOf("Running Installer"));
            // Splitting on "Exit Code:0" gives one more piece than there are matches, so 3 pieces
            // means both runs logged exit code 0.
            Assert.Equal(2, log.Split(new[] { "Exit Code:0" }, StringSplitOptions.None).Length - 1);
            Assert.EndsWith("Updated." + Environment.NewLine, log);
            // each quoted argument reached msiexec whole, the quote in the guid stripped
            Assert.StartsWith("msiexec arguments: [/x] [{ABCD}] [/quiet] [/norestart] [/log] [" + Path.Combine(work, "uninstall.log") + "]", Read("uninstall.log"));
            Assert.StartsWith("msiexec arguments: [/i] [" + Path.Combine(work, "zalsariaupdate.bin") + "]", Read("install.log"));
        }

        [Fact]
        public void UpdateWithTwoArgumentsDoesNothing()
        {
            // With only the package and the folder given, the updater prints its banner and exits.
            // It writes no logs, so the folder still holds only the package.
            Assert.Equal("Updating Zalrovel Client\n", Run("ZalsaRia.Client.Windows.Update.exe", "zalsariaupdate.bin \"" + work + "\""));
            Assert.Equal(new[] { Path.Combine(work, "zalsariaupdate.bin") }, Directory.GetFiles(work));
        }

        [Fact]
        public void AgentUpdateOnlyInstallsAndLogsTheRun()
        {
            // msiexec exit code 3 must appear at the end of the log, while Run still requires the
            // updater's own exit code to be 0.
            Run("ZalsaRia.Client.Windows.AgentUpdate.exe", "zalsariaupdate.bin \"" + work + "\" \"{AB\\\"CD}\"", "3");

            string log = Read("upgrade.log");
            Assert.DoesNotContain("Uninstaller", log);
            Assert.Contains("Running Installer : msiexec /i \"" + Path.Combine(work, "zalsariaupdate.bin") + "\" /quiet /norestart /log \"" + Path.Combine(work, "install.log") + "\"", log);
            Assert.EndsWith("Exit Code:3" + Environment.NewLine, log);
            Assert.False(File.Exists(Path.Combine(work, "uninstall.log")));
            Assert.StartsWith("msiexec arguments: [/i] [" + Path.Combine(work, "zalsariaupdate.bin") + "] [/quiet] [/norestart] [/log] [" + Path.Combine(work, "install.log") + "]", Read("install.log"));
        }

        // The service's update check over the server stand-in (Linux branch): the package's update
        // script notes the folder it runs in, which only the service's user may use.
        [Fact]
        public void UpdateFromTheServerRunsInAPrivateFolder()
        {
            // Three scripts are packed, and only update writes its working folder, octal mode and
            // owner to note.
            string note = Path.Combine(work, "note"), package = Path.Combine(work, "package.tar");
            foreach (string script in new[] { "install", "uninstall", "update" })
                File.WriteAllText(Path.Combine(work, script), "#!/bin/sh\n" + (script == "update" ? "echo \"$(pwd) $(stat -c '%a %U' .)\" > '" + note + "'\n" : ""));
            using (Process tar = Process.Start("tar", "-cf \"" + package + "\" -C \"" + work + "\" install uninstall update"))
                tar.WaitForExit();
            using (var server = new StandInServer())
            {
                server.Server.Config.UpdatePackage = package;
                var api = new XDSApi("Test", null, null, null);
                var arrived = new ManualResetEventSlim();
                api.MachineServiceConfigArrived += cfg => arrived.Set();
                string[] ran = null;
                try
                {
                    api.SetAccount(server.MachineId, server.Key, false, false, false);
                    Assert.True(arrived.Wait(20000), server.Output);
                    api.CheckForUpdate();
                    // Polls up to 300 times at 100 ms, about 30 seconds, for the update script to
                    // run.
                    for (int i = 0; i < 300 && !File.Exists(note); i++) Thread.Sleep(100);
                    ran = File.ReadAllText(note).Trim().Split(' ');
                    Assert.StartsWith("/tmp/ZalsaRia.", ran[0]);
                    // Mode 700 and owned by the current user means only that user may use the
                    // folder.
                    Assert.Equal(new[] { "700", Environment.UserName }, ran.Skip(1));
                }
                finally
                {
                    api.Close();
                    // The run folder is removed only when the note was read, because its path
                    // comes from the note.
                    if (ran != null) Directory.Delete(ran[0], true);
                }
            }
        }
    }
}
