/*
 * Keeps one update-server config per device ID as a JSON list in the application's user settings,
 * and can back up or restore the settings file itself. Saving reads the whole list, drops any
 * entry with the same DeviceId, appends the new one and writes the list back, so each ID has at
 * most one entry after a save. Lookups fall back to a placeholder config marked with
 * EMPTY_CHECKSUM instead of returning null.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using SetupTool.Models;
using System.IO;

namespace SetupTool.Helpers
{
    public static class ConfigsHelper
    {
        /// <summary>
        /// Marks a placeholder config that holds default DeviceSettings rather than data received
        /// from the update server.
        /// </summary>
        public const string EMPTY_CHECKSUM = "no-checksum";

        public static void SaveServerConfig(ConfigFromUpdateServer serverConfig)
        {
            List<ConfigFromUpdateServer> configs;
            var configJson = Properties.Settings.Default.UpdateServerConfigsByID;
            if (String.IsNullOrEmpty(configJson))
            {
                configs = new List<ConfigFromUpdateServer>();
            }
            else
            {
                configs = JsonHelper.FromJson<List<ConfigFromUpdateServer>>(configJson);
            }

            // Replace rather than duplicate: a list holding A then B, given a new B, ends as A
            // then the new B.
            configs.RemoveAll((ConfigFromUpdateServer c) => c.DeviceId == serverConfig.DeviceId);
            configs.Add(serverConfig);

            Properties.Settings.Default.UpdateServerConfigsByID = JsonHelper.ToJson(configs);
            // Without Save the change would last only for this run.
            Properties.Settings.Default.Save();
        }

        public static ConfigFromUpdateServer EmptyConfig(string deviceId)
        {
            var emptyConfig = new ConfigFromUpdateServer();
            emptyConfig.DeviceSettings = new DeviceDataProvider.DeviceSettings();
            emptyConfig.CheckSum = EMPTY_CHECKSUM;
            emptyConfig.DeviceId = deviceId;
            return emptyConfig;
        }

        public static void ClearServerConfig(string deviceId)
        {
            // Clearing stores a placeholder entry rather than removing the device, so later reads
            // return that placeholder.
            SaveServerConfig(EmptyConfig(deviceId));
        }

        public static ConfigFromUpdateServer GetSavedServerConfig(string deviceId)
        {
            List<ConfigFromUpdateServer> configs;
            var configJson = Properties.Settings.Default.UpdateServerConfigsByID;
            if (String.IsNullOrEmpty(configJson))
            {
                configs = new List<ConfigFromUpdateServer>();
            }
            else
            {
                configs = JsonHelper.FromJson<List<ConfigFromUpdateServer>>(configJson);
            }
            return configs.Find((ConfigFromUpdateServer c) => c.DeviceId == deviceId) ?? EmptyConfig(deviceId);
        }

        public static void TryBackupConfigFile()
        {
            // The backup sits next to the per-user settings file with a .bak suffix, and the true
            // argument forces every section to be written.
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            string configFileBackup = config.FilePath + ".bak";
            config.SaveAs(configFileBackup, ConfigurationSaveMode.Modified, true);
        }

        /// <summary>
        /// Restores config file from backup, returns whether anything was changed
        /// </summary>
        /// <param name="configFilename">The config file name</param>
        public static bool TryToRestoreConfigFileFromBackup(string configFilename)
        {
            if(String.IsNullOrEmpty(configFilename))
            {
                return false;
            }

            bool wasRestored = false;
            string backupFilename = configFilename + ".bak";

            //Delete the default empty config
            if(File.Exists(configFilename))
            {
                File.Delete(configFilename);
                wasRestored = true;
            }

            //Restore from backup
            if(File.Exists(backupFilename))
            {
                // The result is true if the existing file was deleted or a backup was copied, so
                // deleting with no backup present still counts as a change.
                File.Copy(backupFilename, configFilename, true);
                wasRestored = true;
            }

            return wasRestored;
        }
    }
}
