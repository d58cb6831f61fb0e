using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using PortalPluginsManager.Utils;

namespace PortalPluginsManager
{
    public static class PluginHelpers
    {
        /// <summary>
        /// True while the status window is open.
        /// </summary>
        public static bool isStatusLoaded = false;

        /// <summary>
        /// Seconds between two tries of a print job that waits for a card; set from PrintJobRetry.
        /// </summary>
        public static int printJobRetryWait = 1;

        public static void LogException(string title, string message, EventLogEntryType entryType)
        {
            Console.WriteLine(DateTime.Now.ToString() + " [" + entryType.ToString() + "] " + title + ": " + message);
        }

        /// <summary>
        /// The folder of a plugin, named after its enrollType, under PortalClientPath.
        /// </summary>
        public static string GetPortalPath(string pluginName)
        {
            return Path.Combine(ConfigurationManager.AppSettings["PortalClientPath"], pluginName);
        }

        public static string ByteArrayToString(byte[] ba)
        {
            return HexEncoding.ByteArrayToString(ba);
        }
    }
}
