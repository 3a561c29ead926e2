// Stand-in for the updater, another program of the maker's that is not rebuilt here: it waits for the client
// that started it to end, and says that the update would be installed then.
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace ESOTradeDesktop.Stubs
{
    public static class Program
    {
        private const string ParentProcessIDArgument = "ParentProcessID=";

        public static int Main(string[] args)
        {
            var argument = args.FirstOrDefault(x => x.StartsWith(ParentProcessIDArgument));
            int parentProcessID;
            if (argument == null || !int.TryParse(argument.Substring(ParentProcessIDArgument.Length), out parentProcessID)) {
                Console.Error.WriteLine("Usage: AutoUpdate.exe ParentProcessID=N");
                return 1;
            }

            Console.WriteLine("Waiting for process {0} to end...", parentProcessID);
            while (IsRunning(parentProcessID)) {
                Thread.Sleep(500);
            }
            Console.WriteLine("The client has ended: the update would be installed now.");
            return 0;
        }

        private static bool IsRunning(int processID)
        {
            try {
                using (var process = Process.GetProcessById(processID)) {
                    return !process.HasExited;
                }
            }
            catch (ArgumentException) {
                return false;
            }
        }
    }
}
