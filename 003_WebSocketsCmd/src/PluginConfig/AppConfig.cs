using System;
using System.IO;
using PrivoRio.Common;
using WebSocketsCmd.Server;

namespace PluginConfig
{
    /// <summary>
    /// Prepares what the program writes to before the server starts.
    /// </summary>
    public static class AppConfig
    {
        /// <summary>
        /// Creates the licence folder (LicenseKey.CONFIG_FOLDER) and the log folders of
        /// WebSocketLogger and Utils.LOG; with verbose, logs them.
        /// </summary>
        public static void Config(bool verbose)
        {
            var folders = new[]
            {
                LicenseKey.CONFIG_FOLDER,
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\NORVOVAN-CA",
                Utils.LOG_FOLDER
            };
            foreach (var folder in folders)
            {
                Directory.CreateDirectory(folder);
                if (verbose)
                {
                    Utils.LOG("AppConfig.Config", folder);
                }
            }
        }
    }
}
