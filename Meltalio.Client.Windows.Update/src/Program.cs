/*
 * Updates an installed package by running msiexec twice: it first uninstalls the product whose
 * code is passed as the third argument, then installs a package file from a folder. Main takes the
 * file name, the folder and the product code, and writes upgrade.log into that folder. The
 * uninstaller runs to its end before the installer starts, and each step's output, errors and exit
 * code are appended to the log.
 */
using System;
using System.Security;
using System.IO;
using System.Security.Principal;
using System.Diagnostics;

namespace Meltalio.Client.Windows.Update
{
    class Program
    {
        #region Public Static Methods

        static void Main(string[] args)
        {
            Console.WriteLine("Updating Zalrovel Client");
            // With fewer than three arguments nothing is logged or run, and any arguments past the
            // third only appear in the log.
            if(args.Length >= 3)
            {
                var log = Path.Combine(args[1], "upgrade.log");
                // WriteAllText replaces a log left by an earlier run, and every later line appends
                // to it.
                File.WriteAllText(log, "Updating Zalrovel Client : " + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + Environment.NewLine);
                File.AppendAllText(log, "Parameters : " + String.Join(" ", args) + Environment.NewLine);
                var cTempUpdateFile = args[0];
                var tempPackagePath = args[1];
                var guid = args[2];
                
                    runUpdateWindows(cTempUpdateFile, tempPackagePath, guid, log);
                }
        }
        #endregion

        #region Private Static Methods
        private static void runUpdateWindows(string cTempUpdateFile, string tempPackagePath, string guid, string log)
        {
            // Folder and file name are joined, so "C:\tmp" and "new.msi" give /i "C:\tmp\new.msi";
            // msiexec keeps its own logs in the same folder.
            string args = string.Format("/i \"{0}\" /quiet /norestart /log \"{1}\" ", Path.Combine(tempPackagePath, cTempUpdateFile), Path.Combine(tempPackagePath, "install.log"));
            // Quotes are stripped from the product code because it is wrapped in quotes here.
            string argsUninstall = string.Format("/x \"{0}\" /quiet /norestart /log \"{1}\" ", guid.Replace("\"", string.Empty), Path.Combine(tempPackagePath, "uninstall.log"));

            File.AppendAllText(log, "Running Uninstaller : msiexec " + argsUninstall + Environment.NewLine);


            Process pUninstall = new Process
            {
                StartInfo =
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    FileName = "msiexec",
                    Arguments = argsUninstall
                }
            };
            pUninstall.Start();
            File.AppendAllText(log, "Output:" + pUninstall.StandardOutput.ReadToEnd() + Environment.NewLine);
            File.AppendAllText(log, "Errors:" + pUninstall.StandardError.ReadToEnd() + Environment.NewLine);
            // WaitForExit follows the stream reads, so ExitCode is only read once msiexec has
            // ended.
            pUninstall.WaitForExit();
            File.AppendAllText(log, "Exit Code:" + pUninstall.ExitCode + Environment.NewLine);


            // The install runs whatever exit code the uninstaller returned.
            File.AppendAllText(log, "Running Installer : msiexec " + args + Environment.NewLine);


            Process p = new Process();
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.FileName = "msiexec";
            p.StartInfo.Arguments = args;
            p.Start();

            File.AppendAllText(log, "Output:" + p.StandardOutput.ReadToEnd() + Environment.NewLine);
            File.AppendAllText(log, "Errors:" + p.StandardError.ReadToEnd() + Environment.NewLine);
            p.WaitForExit();
            File.AppendAllText(log, "Exit Code:" + p.ExitCode + Environment.NewLine);
            // Only a successful install (exit code 0) is logged as done.
            if (p.ExitCode == 0)
                File.AppendAllText(log, "Updated." + Environment.NewLine);
        }
        #endregion
    }

}
