using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using ESOTradeDesktop.Properties;

namespace ESOTradeDesktop.Tests
{
    /// <summary>
    /// Lays out the add-on tree that Constants expects around the working directory (the client
    /// folder three levels below SavedVariables), and points the site addresses at a free port on
    /// this machine for the market site stand-in, before Constants is first used.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly string SavedVariablePath;
        public static readonly int SitePort;

        static TestEnvironment()
        {
            var root = Path.Combine(Path.GetTempPath(), "ESOTradeDesktop.Tests", Guid.NewGuid().ToString("N"));
            var clientDirectory = Path.Combine(root, "AddOns", "TamrielTradeCentre", "Client");
            Directory.CreateDirectory(clientDirectory);
            Directory.CreateDirectory(Path.Combine(root, "SavedVariables"));
            SavedVariablePath = Path.Combine(root, "SavedVariables", "TamrielTradeCentre.lua");
            File.WriteAllText(SavedVariablePath, SavedVars.Text(Util.UtcDateTimeToTimeStamp(DateTime.UtcNow)));
            Environment.CurrentDirectory = clientDirectory;

            var portFinder = new TcpListener(IPAddress.Loopback, 0);
            portFinder.Start();
            SitePort = ((IPEndPoint)portFinder.LocalEndpoint).Port;
            portFinder.Stop();
            Settings.Default["NASiteUri"] = Settings.Default["EUSiteUri"] = "http://localhost:" + SitePort;
            RuntimeHelpers.RunClassConstructor(typeof(Constants).TypeHandle);
        }

        public static void Init()
        {
        }
    }
}
