// Stand-in for the trading site: starts MarketSite on this machine until the process is ended.
using System;
using System.Threading;

namespace ESOTradeDesktop.Stubs
{
    public static class Program
    {
        /// <summary>
        /// MarketSite.exe PORT PRICE_TABLE_FOLDER CLIENT_VERSION [TRADE_LIMIT] [ADDON_VERSION]
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 3) {
                Console.Error.WriteLine("Usage: MarketSite.exe PORT PRICE_TABLE_FOLDER CLIENT_VERSION [TRADE_LIMIT] [ADDON_VERSION]");
                return 1;
            }

            var site = new MarketSite(int.Parse(args[0]), args[1], args[2],
                args.Length > 3 ? int.Parse(args[3]) : 100, args.Length > 4 ? args[4] : "1.0");
            site.Start();
            Console.WriteLine("Market site stand-in listening on http://localhost:{0}/", args[0]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
