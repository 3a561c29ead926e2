/*
 * Checks how parsed saved variables become ESOTradeEntry lists. ParseFromLua handles a guild's
 * scanned entries, and ParseListFromLua handles auto-recorded listings, including the
 * Settings.Default mark that hides listings already seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ESOTradeDesktop.JsonModels;
using ESOTradeDesktop.LuaModels;
using ESOTradeDesktop.Properties;
using Xunit;

namespace ESOTradeDesktop.Tests
{
    [Collection("Settings")]
    public class TradeEntryTests
    {
        /// <summary>
        /// Fixed once per test instance, so each parse through Data gets the times the assertions
        /// are built from.
        /// </summary>
        private readonly long _now = Util.UtcDateTimeToTimeStamp(DateTime.UtcNow);

        private DataLuaModel Data => LuaSerializerTests.Parse(_now).Default["@seller"].AccountWide.NAData;

        [Fact]
        public void ParseFromLua_KeepsEntriesWithUIDAndItemIDWithinSevenDaysOfTheFullScan()
        {
            var guild = Data.Guilds["Traders of \"Vivec\""];

            var entries = ESOTradeEntry.ParseFromLua(guild, "Vivec", 3).ToList();

            // Entry 2 has UID 0 and entry 3 has no ID, so both are dropped. Each kept entry takes
            // the guild's LastFullScan as its discover time, along with the guild's kiosk
            // location.
            Assert.Equal(new int?[] { 100, 104 }, entries.Select(x => x.TradeAsset.Item.ID));
            Assert.All(entries, x => Assert.Equal(_now - 100, x.DiscoverUnixTime));
            Assert.All(entries, x => Assert.Equal(42, x.GuildKioskLocationID));
            // Potion effects 9, 3 and writ effects 12, 4 come out in ascending order.
            Assert.Equal(new int?[] { 3, 9 }, entries[0].TradeAsset.Item.PotionEffectIDs);
            Assert.Equal(new int?[] { 4, 12 }, entries[1].TradeAsset.Item.MasterWritInfo.RequiredPotioneEffectIDs);

            // 604801 seconds is seven days plus one, so a scan that old drops every entry.
            guild.LastFullScan = _now - 604801;
            Assert.Empty(ESOTradeEntry.ParseFromLua(guild, "Vivec", 3));
        }

        [Fact]
        public void ParseListFromLua_KeepsFreshUnexpiredListingsNotSentYet()
        {
            var guild = Data.AutoRecordEntries.Guilds["Market"];
            var withoutItemID = new HashSet<ESOTradeEntry>();

            var entries = APIAutoRecordEntryModel.ParseListFromLua(guild, 8, "Market", withoutItemID);

            var entry = Assert.Single(entries);
            Assert.Equal(200, entry.TradeAsset.Item.ID);
            Assert.Equal("@other", entry.PlayerID);
            Assert.Equal(7, entry.GuildKioskLocationID);
            // The expire time of now plus 86407 comes back as a multiple of ten.
            Assert.Equal(0, entry.ExpireUnixTime % 10);
            Assert.Equal(9101, Assert.Single(withoutItemID).TradeAsset.Item.UID);

            var latest = Settings.Default.LatestAutoRecordDiscoverUnixTime;
            try {
                // No site listens while this class runs, so the post fails and the entry stays unsent.
                typeof(WELTERIXCmd).GetMethod("PostAutoRecordedEntry", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(WELTERIXCmd.Instance, new object[] { entries });
                Assert.Single(APIAutoRecordEntryModel.ParseListFromLua(guild, 8, "Market", new HashSet<ESOTradeEntry>()));

                // Setting the mark to the first two listings' discover time drops both, and the
                // listing without an ID no longer reaches the set. So an equal time counts as
                // seen, and it is checked before the ID.
                Settings.Default.LatestAutoRecordDiscoverUnixTime = _now - 60;
                withoutItemID.Clear();
                Assert.Empty(APIAutoRecordEntryModel.ParseListFromLua(guild, 8, "Market", withoutItemID));
                Assert.Empty(withoutItemID);
            }
            finally {
                Settings.Default.LatestAutoRecordDiscoverUnixTime = latest;
            }
        }
    }
}
