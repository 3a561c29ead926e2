using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace ESOTradeDesktop.Tests
{
    /// <summary>
    /// Lays out the add-on tree that Constants expects around the working directory (the client
    /// folder three levels below SavedVariables) before Constants is first used.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly string SavedVariablePath;

        static TestEnvironment()
        {
            var root = Path.Combine(Path.GetTempPath(), "ESOTradeDesktop.Tests", Guid.NewGuid().ToString("N"));
            var clientDirectory = Path.Combine(root, "AddOns", "TamrielTradeCentre", "Client");
            Directory.CreateDirectory(clientDirectory);
            Directory.CreateDirectory(Path.Combine(root, "SavedVariables"));
            SavedVariablePath = Path.Combine(root, "SavedVariables", "TamrielTradeCentre.lua");
            File.WriteAllText(SavedVariablePath, SavedVars.Text(Util.UtcDateTimeToTimeStamp(DateTime.UtcNow)));
            Environment.CurrentDirectory = clientDirectory;
            RuntimeHelpers.RunClassConstructor(typeof(Constants).TypeHandle);
        }

        public static void Init()
        {
        }
    }
}
