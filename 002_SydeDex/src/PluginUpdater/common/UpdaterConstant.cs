/*
 * Holds the updater's settings as mutable static fields with built-in defaults, which the Updater
 * reads directly. LoadConfig overwrites them from application Settings, and UpdateConfig writes
 * one setting back and saves it. URL, key and contact strings override a default only when
 * non-empty, proxy strings whenever they are non-null, booleans always, and the timer only when
 * positive. Saved values take effect only after LoadConfig has run, so it has to be called before
 * a check.
 */
using System;
using SydeDex.Properties;

namespace PluginUpdater.common
{
    class UpdaterConstant
    {
        // URL connection
        public static string ENPOINT_URL = "https://updates.example:8443";
        /// <summary>
        /// The Updater appends these paths directly to ENPOINT_URL, so each begins with "/" and the
        /// base URL has no trailing slash. The download link also gets the server entry's url
        /// appended.
        /// </summary>
        public static string DOWNLOAD_URL = "/updates/download";
        public static string CHECK_UPDATE_URL = "/updates/check";
        public static string UPDATE_INSTALLER_INFO = "/updates/request-license";

        // Tham so registry
        public static string REG_SUBKEY = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        /// <summary>
        /// Fallback path tried by GetCurrentVersion when the first one has no entry; APP_KEY is
        /// appended to either path.
        /// </summary>
        public static string REG_SUBKEY_x64 = @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";
        public static string APP_KEY = "DPC_StoreClient";

        //About
        public static string ABOUT_PHONE = ""; 
        public static string ABOUT_EMAIL = "support@vendor.example";
        public static string ABOUT_WEB = "http://www.vendor.example";

        // Thoi gian timer
        public static int TIMER_INTERVAL = 3600 * 1000;
        public static DateTime NextUpdateTime = DateTime.Now;

        // Bien su dung cho Auto update
        public static string APP_NAME = "";

        /// <summary>
        /// When true, CheckForUpdate builds a WebProxy from the four strings below; the port is
        /// kept as text and joined into the proxy URI.
        /// </summary>
        public static bool PROXY = false;
        public static string PROXY_HOST = "";
        public static string PROXY_PORT = "";
        public static string PROXY_USER = "";
        public static string PROXY_PASS = "";
        // Co check Update hay khong?
        public static bool AUTO_CHECK_UPDATE = true;
        public static bool SHOW_AGAIN = true;

        public static bool USE_GUI = false;

        /// <summary>
        /// The settings indexer throws for a name that is not a defined setting. Save persists the
        /// change for later runs, but the matching static field is not updated here.
        /// </summary>
        public static void UpdateConfig(string key, object value)
        {
            Settings.Default[key] = value;
            Settings.Default.Save();
        }
        /// <summary>
        /// Every setting is read with a direct cast, so a missing setting or one of the wrong type
        /// throws instead of falling back to the default.
        /// </summary>
        public static void LoadConfig()
        {
            string enpointUrl = (string)Settings.Default["ENPOINT_URL"];
            if (!string.IsNullOrEmpty(enpointUrl))
            {
                ENPOINT_URL = enpointUrl;
            }

            string enpointDownloadUrl = (string)Settings.Default["DOWNLOAD_URL"];
            if (!string.IsNullOrEmpty(enpointDownloadUrl))
            {
                DOWNLOAD_URL = enpointDownloadUrl;
            }

            string checkUpdateUrl = (string)Settings.Default["CHECK_UPDATE_URL"];
            if (!string.IsNullOrEmpty(checkUpdateUrl))
            {
                CHECK_UPDATE_URL = checkUpdateUrl;
            }

            string updateInstallerInfo = (string)Settings.Default["UPDATE_INSTALLER_INFO"];
            if (!string.IsNullOrEmpty(updateInstallerInfo))
            {
                UPDATE_INSTALLER_INFO = updateInstallerInfo;
            }

            string appKey = (string)Settings.Default["APP_KEY"];
            if (!string.IsNullOrEmpty(appKey))
            {
                APP_KEY = appKey;
            }

            // The setting is in seconds and is converted to milliseconds: 3600 becomes 3,600,000.
            // Zero or a negative value keeps the current interval.
            int timerInterval = (int)Settings.Default["TIMER_INTERVAL"];
            if (timerInterval > 0)
            {
                TIMER_INTERVAL = 1000 * timerInterval;
            }

            string aboutPhone = (string)Settings.Default["ABOUT_PHONE"];
            if (!string.IsNullOrEmpty(aboutPhone))
            {
                ABOUT_PHONE = aboutPhone;
            }

            string aboutEmail = (string)Settings.Default["ABOUT_EMAIL"];
            if (!string.IsNullOrEmpty(aboutEmail))
            {
                ABOUT_EMAIL = aboutEmail;
            }

            string aboutWeb = (string)Settings.Default["ABOUT_WEB"];
            if (!string.IsNullOrEmpty(aboutWeb))
            {
                ABOUT_WEB = aboutWeb;
            }

            PROXY = (bool)Settings.Default["PROXY"];
            string proxyHost = (string)Settings.Default["PROXY_HOST"];
            // Only null is rejected, so a saved empty string clears the proxy value.
            if (proxyHost != null)
            {
                PROXY_HOST = proxyHost;
            }
            string proxyPort = (string)Settings.Default["PROXY_PORT"];
            if (proxyPort != null)
            {
                PROXY_PORT = proxyPort;
            }
            string proxyUser = (string)Settings.Default["PROXY_USER"];
            if (proxyUser != null)
            {
                PROXY_USER = proxyUser;
            }
            string proxyPassWord = (string)Settings.Default["PROXY_PASS"];
            if (proxyPassWord != null)
            {
                PROXY_PASS = proxyPassWord;
            }

            AUTO_CHECK_UPDATE = (bool)Settings.Default["AUTO_CHECK_UPDATE"];

            SHOW_AGAIN = (bool)Settings.Default["SHOW_AGAIN"];

            USE_GUI = (bool)Settings.Default["USE_GUI"];
        }
    }
}
