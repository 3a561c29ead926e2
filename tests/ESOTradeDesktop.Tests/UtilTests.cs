/*
 * Rewrites the saved-variables file at TestEnvironment's path and checks the region read from it
 * each time, then restores the file.
 */
using System;
using System.IO;
using Xunit;

namespace ESOTradeDesktop.Tests
{
    public class UtilTests
    {
        [Fact]
        public void GetServerRegion_ReadsTheRegionTheSavedVariablesRecord()
        {
            TestEnvironment.Init();
            var path = TestEnvironment.SavedVariablePath;
            var original = File.ReadAllText(path);
            try {
                Assert.Equal(ServerRegion.NA, Constants.ServerRegion);
                // EU when it is written, and Unknown when the key is removed or the file is gone.
                File.WriteAllText(path, SavedVars.Text(1700000000, "EU"));
                Assert.Equal(ServerRegion.EU, Util.GetServerRegion());
                File.WriteAllText(path, original.Replace("[\"ServerRegion\"] = \"NA\",", string.Empty));
                Assert.Equal(ServerRegion.Unknown, Util.GetServerRegion());
                File.Delete(path);
                Assert.Equal(ServerRegion.Unknown, Util.GetServerRegion());
            }
            finally {
                File.WriteAllText(path, original);
            }
        }
    }
}
