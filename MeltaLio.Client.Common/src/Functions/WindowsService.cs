using System;
using System.Management;
using MeltaLio.Common.Logging;

namespace MeltaLio.Client.Common.Functions
{
    /// <summary>
    /// Settings of the installed Windows service. Static, because the sync service has its own
    /// class named WindowsService.
    /// </summary>
    public static class WindowsService
    {
        /// <summary>
        /// Changes the log-on account of the service: LocalSystem when localSystem is true, else
        /// userName with password. It does not restart the service; the change applies at the next
        /// start. Returns false, logged, when the change fails (no such service, access denied, or
        /// no WMI on this platform).
        /// </summary>
        public static bool SetServiceAccount(string serviceName, bool localSystem, string userName, string password)
        {
            try
            {
                using (ManagementObject service = new ManagementObject(new ManagementPath(string.Format("Win32_Service.Name='{0}'", serviceName))))
                {
                    ManagementBaseObject inParams = service.GetMethodParameters("Change");
                    // LocalSystem takes an empty password.
                    inParams["StartName"] = localSystem ? "LocalSystem" : userName;
                    inParams["StartPassword"] = localSystem ? "" : password;
                    ManagementBaseObject outParams = service.InvokeMethod("Change", inParams, null);
                    uint result = Convert.ToUInt32(outParams["ReturnValue"]);
                    if (result != 0)
                    {
                        Log.Error("WindowsService", "SetServiceAccount", "Changing the account of service {0} failed with code {1}", serviceName, result);
                        return false;
                    }
                }
                Log.Info("WindowsService", "SetServiceAccount", "Service {0} now logs on as {1}", serviceName, localSystem ? "LocalSystem" : userName);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(string.Format("SetServiceAccount failed. Service Name: {0}", serviceName), ex);
                return false;
            }
        }
    }
}
