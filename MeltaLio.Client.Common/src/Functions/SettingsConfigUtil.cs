/*
 * Loads the running program's config file, finds the settings file named by its appSettings file
 * attribute, and opens that file or starts a new one with an empty appSettings element. It then
 * appends an add entry for each default key the file lacks and saves only when something was added
 * or the file is new. After saving, it refreshes the cached appSettings section so later reads see
 * the new keys. A missing config file, or no file attribute, counts as success.
 */
using System;
using System.Configuration;
using System.IO;
using System.Xml;
using MeltaLio.Common.Logging;

namespace MeltaLio.Client.Common.Functions
{
    /// <summary>
    /// Prepares the settings file that the program's config names in &lt;appSettings file="..."&gt;:
    /// creates it, or adds the keys it lacks, with the values SettingsConfig uses when a key is
    /// missing.
    /// </summary>
    public class SettingsConfigUtil
    {
        /// <summary>
        /// Each row is a key, then its default value; the loop takes the row count from
        /// GetLength(0), so one more row adds one more default.
        /// </summary>
        private static readonly string[,] defaultSettings = new string[,] {
            { "ZalrovelDebug", "false" },
            { "TestingAgent", "false" },
            { "VSSDebug", "false" },
            { "DiskReadBufferSize", "262144" },
            { "MaxMessageQueue", "100" }
        };

        /// <summary>
        /// Returns false when the file could not be read or written.
        /// </summary>
        public bool ConfigureSettingsFile()
        {
            try
            {
                string configFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
                if (configFile == null || !File.Exists(configFile))
                    return true;

                XmlDocument config = new XmlDocument();
                config.Load(configFile);
                XmlElement appSettings = config.SelectSingleNode("/configuration/appSettings") as XmlElement;
                // No external settings file is named, so there is nothing to prepare.
                if (appSettings == null || appSettings.GetAttribute("file") == "")
                    return true;

                // A relative name such as Settings.config next to C:\App\app.exe.config resolves
                // to C:\App\Settings.config; an absolute name is kept as it stands by
                // Path.Combine.
                string settingsFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(configFile)), appSettings.GetAttribute("file"));
                XmlDocument settings = new XmlDocument();
                if (File.Exists(settingsFile))
                {
                    settings.Load(settingsFile);
                }
                else
                {
                    settings.AppendChild(settings.CreateXmlDeclaration("1.0", "utf-8", null));
                    settings.AppendChild(settings.CreateElement("appSettings"));
                }

                // A file that does not exist yet is always saved, even before any key is counted.
                bool changed = !File.Exists(settingsFile);
                for (int i = 0; i < defaultSettings.GetLength(0); i++)
                {
                    string key = defaultSettings[i, 0];
                    // Keys already present keep their values; only absent keys are appended, so
                    // user-set values are never overwritten.
                    if (settings.DocumentElement.SelectSingleNode(String.Format("add[@key='{0}']", key)) == null)
                    {
                        XmlElement add = settings.CreateElement("add");
                        add.SetAttribute("key", key);
                        add.SetAttribute("value", defaultSettings[i, 1]);
                        settings.DocumentElement.AppendChild(add);
                        changed = true;
                    }
                }

                if (changed)
                {
                    settings.Save(settingsFile);
                    // Without this refresh, ConfigurationManager would keep serving the section it
                    // cached before the file was written.
                    ConfigurationManager.RefreshSection("appSettings");
                    Log.Info("Windows Service", "Settings.config file", "Settings file {0} prepared", settingsFile);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception("SettingsConfigUtil - ConfigureSettingsFile", ex);
                return false;
            }
        }
    }
}
