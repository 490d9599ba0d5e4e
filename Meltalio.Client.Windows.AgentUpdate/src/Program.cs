/*
 * Runs a silent Windows Installer upgrade from command-line arguments and records it in a log.
 * Main requires at least three arguments and creates upgrade.log in the folder given as the
 * second. It passes the first argument and that folder to runUpdateWindows, which runs msiexec
 * without a window and appends its output, errors and exit code to the same log.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace Meltalio.Client.Windows.AgentUpdate
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("Updating Zalrovel Client by AgentUpdate");

            // With fewer than three arguments, only the console line is printed; nothing is logged
            // or installed.
            if (args.Length >= 3)
            {
                string logFilePath = Path.Combine(args[1], "upgrade.log");
                // WriteAllText replaces any earlier upgrade.log, so each run starts a new log; all
                // later writes append to it.
                File.WriteAllText(logFilePath, "Updating Zalrovel Client by AgentUpdate: " + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + Environment.NewLine);
                File.AppendAllText(logFilePath, "Parameters : " + String.Join(" ", args) + Environment.NewLine);

                string cTempUpdateFile = args[0];
                string tempPackagePath = args[1];
                string guid = args[2];

                runUpdateWindows(cTempUpdateFile, tempPackagePath, guid, logFilePath);
            }
        }

        private static void runUpdateWindows(string cTempUpdateFile, String tempPackagePath, String guid, String log)
        {
            // For example, "agent.msi" and "C:\Temp\pkg" give /i "C:\Temp\pkg\agent.msi" /quiet
            // /norestart /log "C:\Temp\pkg\install.log".
            string arguments = String.Format("/i \"{0}\" /quiet /norestart /log \"{1}\" ", Path.Combine(tempPackagePath, cTempUpdateFile), Path.Combine(tempPackagePath, "install.log"));
            File.AppendAllText(log, "Running Installer : msiexec " + arguments + Environment.NewLine);

            Process setup = new Process();
            setup.StartInfo.UseShellExecute = false;
            setup.StartInfo.RedirectStandardOutput = true;
            setup.StartInfo.RedirectStandardError = true;
            setup.StartInfo.CreateNoWindow = true;
            setup.StartInfo.FileName = "msiexec";
            setup.StartInfo.Arguments = arguments;
            setup.Start();

            // Each ReadToEnd blocks until the installer closes that stream.
            File.AppendAllText(log, "Output:" + setup.StandardOutput.ReadToEnd() + Environment.NewLine);
            File.AppendAllText(log, "Errors:" + setup.StandardError.ReadToEnd() + Environment.NewLine);
            // ExitCode can only be read once the process has exited, so this wait must come before
            // the exit code is logged.
            setup.WaitForExit();
            File.AppendAllText(log, "Exit Code:" + setup.ExitCode + Environment.NewLine);

            // Only a successful install (exit code 0) is logged as done.
            if (setup.ExitCode == 0)
                File.AppendAllText(log, "Updated." + Environment.NewLine);
        }
    }
}
