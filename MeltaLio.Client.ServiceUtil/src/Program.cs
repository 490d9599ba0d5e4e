/*
 * Restarts or uninstalls a Windows service, depending on command-line flags, after configuring
 * log4net. Main only sets flags; the helpers do the work. A restart waits five seconds, then stops
 * and starts the service within one shared timeout. If that fails, it changes the service's
 * account settings and tries once more.
 */
using log4net.Config;
using System;
using System.ServiceProcess;
using System.Threading;
using MeltaLio.Client.Api.Software;
using MeltaLio.Client.Common.Functions;

namespace MeltaLio.Client.ServiceUtil
{
    class Program
    {
        static void Main(string[] args)
        {
            XmlConfigurator.Configure();
            bool doRestarting = false;
            bool doUninstalling = false;
            // Flags are collected across all arguments, and unrecognized arguments are ignored.
            foreach (string arg in args)
            {
                switch (arg)
                {
                    case "-r":
                    case "-restart":
                    {
                        doRestarting = true;
                        break;
                    }
                    case "-u":
                    case "-uninstall":
                    {
                        doUninstalling = true;
                        break;
                    }
                }
            }
            // If both flags are given, only the restart runs. With neither flag, the program exits
            // without doing anything.
            if (doRestarting)
            {
                doRestart();
            }
            else if (doUninstalling)
            {
                doUninstall();
            }
        }

        public Program()
        {
        }

        private static void doRestart()
        {
            Thread.Sleep(5000);

            string serviceName = "ZalsaRia";
            // On failure, the second attempt's result is ignored, so nothing reports whether it
            // worked.
            if (!restart(serviceName))
            {
                WindowsService.SetServiceAccount(serviceName, true, "", "");
                restart(serviceName);
            }
        }

        private static void doUninstall()
        {
            Uninstall.DoUninstall();
        }

        private static bool restart(string serviceName)
        {
            using (ServiceController serviceController = new ServiceController(serviceName))
            {
                // One 100-second budget covers stopping and starting together.
                int timeoutMilliseconds = 100000;
                try
                {
                    int millisec1 = Environment.TickCount;
                    TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                    if (serviceController.Status != ServiceControllerStatus.Stopped)
                    {
                        serviceController.Stop();
                        serviceController.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    }

                    int millisec2 = Environment.TickCount;
                    // The start gets what the stop left over: a stop taking 30000 ms leaves 70000
                    // ms for the start.
                    timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds - (millisec2 - millisec1));

                    serviceController.Start();
                    serviceController.WaitForStatus(ServiceControllerStatus.Running, timeout);
                }
                catch (Exception)
                {
                    // Any error, including a WaitForStatus timeout, yields false.
                    return false;
                }
                return true;
            }
        }
    }
}
