/*
 * Checks that the client assembly embeds the AutoUpdate updater and its config file under these
 * manifest resource names.
 */
using Xunit;

namespace ESOTradeDesktop.Tests
{
    public class UpdaterTests
    {
        [Fact]
        public void Client_EmbedsTheUpdaterThatCheckForUpdateWritesOut()
        {
            var names = typeof(WELTERIXCmd).Assembly.GetManifestResourceNames();

            Assert.Contains("ESOTradeDesktop.Updater.AutoUpdate.exe", names);
            Assert.Contains("ESOTradeDesktop.Updater.AutoUpdate.exe.config", names);
        }
    }
}
