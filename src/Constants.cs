/*
 * Holds app-wide values computed once, when the static constructor runs on first use of the class.
 * These are the site addresses read from user settings, file paths, the detected server region and
 * the running assembly's version. SiteUri then picks the site for that region.
 */
using System;
using System.IO;
using System.Reflection;
using ESOTradeDesktop.Resources;

namespace ESOTradeDesktop
{
    public static class Constants
    {
        private static readonly Uri EUSiteUri = new Uri(Properties.Settings.Default.EUSiteUri);
        private static readonly Uri NASiteUri = new Uri(Properties.Settings.Default.NASiteUri);

        public static readonly string SavedVariableDirectory;
        public static readonly string ApplicationName;
        public static readonly string UpdaterDir;
        public static readonly string UpdaterPath;
        public static readonly string AddonDirectory;
        public static readonly string PriceTablePath;
        public static readonly ServerRegion ServerRegion;

        public const string ItemLookUpTablePattern = "ItemLookUpTable_*.lua";
        public const string SavedVariableFileName = "TamrielTradeCentre.lua";
        public const int MessageListMaxCount = 100;
        public const int PostBatchSize = 100;
        public const int MinSupportedSavedVarVersion = 10;

        static Constants()
        {
            ApplicationName = StringResource.ApplicationName;
            // Relative paths resolve against the process's current directory when the class is
            // first touched. The saved-variables folder is three levels up and the addon folder
            // one level up.
            SavedVariableDirectory = Path.GetFullPath(@"../../../SavedVariables");
            AddonDirectory = Path.GetFullPath(@"../");
            ServerRegion = Util.GetServerRegion();

            PriceTablePath = Path.Combine(AddonDirectory, "PriceTable.lua");

            UpdaterDir = "Updater";
            UpdaterPath = Path.Combine(UpdaterDir, "AutoUpdate.exe");
            ClientVersion = Assembly.GetExecutingAssembly().GetName().Version;
        }

        /// <summary>
        /// Returns null for any region other than NA or EU, and UriBuilder throws on a null Uri, so
        /// every TTCAPI call needs one of those two regions.
        /// </summary>
        public static Uri SiteUri =>
            ServerRegion == ServerRegion.NA ? NASiteUri : (ServerRegion == ServerRegion.EU ? EUSiteUri : null);

        public static readonly Version ClientVersion;
    }
}
