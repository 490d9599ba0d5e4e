/*
 * Each public method runs vssadmin with one fixed "list" argument through runVssadmin. That method
 * starts the process hidden with both output streams redirected, waits for it to exit, and logs
 * the exit code and all output in one Info entry.
 */
using System;
using System.Diagnostics;
using MeltaLio.Common.Logging;

namespace MeltaLio.Client.Common.Functions
{
    /// <summary>
    /// Writes the output of "vssadmin list ..." to the log, for VSS debugging.
    /// </summary>
    public class VssadminUtil
    {
        public void DumpShadowCopies()
        {
            runVssadmin("list shadows");
        }

        public void DumpShadowWriters()
        {
            runVssadmin("list writers");
        }

        public void DumpShadowProviders()
        {
            runVssadmin("list providers");
        }

        public void DumpShadowStorage()
        {
            runVssadmin("list shadowstorage");
        }

        public void DumpVolumes()
        {
            runVssadmin("list volumes");
        }

        private void runVssadmin(string arguments)
        {
            try
            {
                // The name is resolved by the operating system without a shell, since
                // UseShellExecute is false.
                ProcessStartInfo startInfo = new ProcessStartInfo("vssadmin", arguments);
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;

                using (Process process = Process.Start(startInfo))
                {
                    // stderr is read on its own thread so neither pipe can fill up and block.
                    System.Threading.Tasks.Task<string> error = process.StandardError.ReadToEndAsync();
                    string output = process.StandardOutput.ReadToEnd();
                    // Called after stdout is drained so ExitCode can be read; error.Result then
                    // waits for stderr to finish.
                    process.WaitForExit();
                    Log.Info("Windows Service", "vssadmin " + arguments, "Exit code {0}\n{1}{2}", process.ExitCode, output, error.Result);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a failed start, is logged with its message only and not
                // rethrown.
                Log.Error("Windows Service", "vssadmin " + arguments, "Failed to run vssadmin. Exception: {0}", ex.Message);
            }
        }
    }
}
