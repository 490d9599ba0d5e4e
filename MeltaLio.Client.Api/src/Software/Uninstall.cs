/*
 * Uninstalls the installed client on Windows by finding its Windows Installer product code among
 * the registry's Uninstall entries and passing it to msiexec. On any other OS, DoUninstall does
 * nothing. The update code also calls getMeltaLioGuid to pass the product code to the Windows
 * updater.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using MeltaLio.Common.Functions;
using static MeltaLio.Common.Functions.Platform;
using MeltaLio.Common.Logging;

namespace MeltaLio.Client.Api.Software
{
    public class Uninstall
    {
        public static void DoUninstall()
        {
            OS os = Platform.GetOS();
            if (os == OS.Windows)
                uninstallWindows();
        }

        private static void uninstallWindows()
        {
            string guid = getMeltaLioGuid();
            // An empty result means no entry matched, so nothing is started. The /x switch removes
            // the product, while /quiet and /norestart suppress the UI and the reboot.
            if (guid != "")
            {
                string args = string.Format("/x \"{0}\" /quiet /norestart", guid);
                Process.Start("msiexec", args);
            }
        }

        public static string getMeltaLioGuid()
        {
            string val;
            string name;
            string keyname;

            name = "ZalsaRia Client";

            keyname = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";

            val = "";

            // Searches the current user's entries first, then the 32-bit and 64-bit views of the
            // machine hive. The first match wins, and "" comes back when none match.
            if ((val = checkRegKey(RegistryHive.CurrentUser, keyname, name, RegistryView.Default)) != "")
                return val;

            keyname = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";

            if ((val = checkRegKey(RegistryHive.LocalMachine, keyname, name, RegistryView.Registry32)) != "")
                return val;

            keyname = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
            if ((val = checkRegKey(RegistryHive.LocalMachine, keyname, name, RegistryView.Registry64)) != "")
                return val;

            return val;
        }

        /// <summary>
        /// Returns the subkey name of the first entry whose DisplayName contains name, using a
        /// case-sensitive substring match. Any exception while reading is logged and reported as
        /// "".
        /// </summary>
        private static string checkRegKey(RegistryHive p_hive, string registry_key, string name, RegistryView regView)
        {
            try
            {
                using (RegistryKey baseReg = RegistryKey.OpenBaseKey(p_hive, regView))
                using (RegistryKey regKey = baseReg.OpenSubKey(registry_key))
                {
                    foreach (string subKeyName in regKey.GetSubKeyNames())
                    {
                        using (RegistryKey subKey = regKey.OpenSubKey(subKeyName))
                        {
                            object objValue = subKey.GetValue("DisplayName");
                            if (objValue != null)
                            {
                                string val = objValue.ToString();
                                if (val.Contains(name))
                                    return subKeyName;
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Exception("Uninstall", ex);
            }
            return "";
        }
    }
}
