/*
 * Checks the equality rules used to match trades: IsEntryEqual, IsWritInfoEqual and
 * GuildInfoStore's change tracking. Entry builds a trade from just the fields these rules read,
 * and SiteTests reuses it.
 */
using System;
using System.Collections.Generic;
using ESOTradeDesktop.JsonModels;
using ESOTradeDesktop.LuaModels;
using Xunit;

namespace ESOTradeDesktop.Tests
{
    public class MatchingTests
    {
        /// <summary>
        /// itemID defaults to 1 so the item counts as registered; SiteTests passes null to get an
        /// UnregisteredItem result.
        /// </summary>
        internal static ESOTradeEntry Entry(int guildID, long uid, int amount, int price, long? id = null, string name = null, int? itemID = 1)
        {
            var item = new ESOItem { UID = uid, Name = name, ID = itemID };
            return new ESOTradeEntry { ID = id, GuildID = guildID, TradeAsset = new ESOTradeAsset { Item = item, Amount = amount, TotalPrice = price } };
        }

        [Fact]
        public void IsEntryEqual_MatchesOnGuildItemUIDAmountAndPrice()
        {
            var entry = Entry(1, 500, 2, 100);

            // Trade ID and name differ yet the entries match, so only guild, item UID, amount and
            // total price count.
            Assert.True(entry.IsEntryEqual(Entry(1, 500, 2, 100, id: 77, name: "other")));
            Assert.False(entry.IsEntryEqual(Entry(2, 500, 2, 100)));
            Assert.False(entry.IsEntryEqual(Entry(1, 501, 2, 100)));
            Assert.False(entry.IsEntryEqual(Entry(1, 500, 3, 100)));
            Assert.False(entry.IsEntryEqual(Entry(1, 500, 2, 101)));
        }

        [Fact]
        public void IsWritInfoEqual_TreatsNullAndEmptyPotionEffectsAlike()
        {
            var none = new MasterWritInfo { RequiredItemID = 5 };
            var empty = new MasterWritInfo { RequiredItemID = 5, RequiredPotioneEffectIDs = new int?[0] };
            var sorted = new MasterWritInfo { RequiredItemID = 5, RequiredPotioneEffectIDs = new int?[] { 1, 3 } };
            var fromLua = new MasterWritInfo(new MasterWritInfoLuaModel { RequiredItemID = 5, RequiredPotionEffectIDs = new int?[] { 3, 1 } });

            // A null list and an empty one are equal both ways, but neither equals a list with
            // values.
            Assert.True(none.IsWritInfoEqual(empty));
            Assert.True(empty.IsWritInfoEqual(none));
            Assert.False(none.IsWritInfoEqual(sorted));
            Assert.False(sorted.IsWritInfoEqual(empty));
            // Equal though the Lua model lists 3, 1, because the effects come out in ascending
            // order on the Lua path.
            Assert.True(sorted.IsWritInfoEqual(fromLua));
            Assert.False(none.IsWritInfoEqual(new MasterWritInfo { RequiredItemID = 6 }));
        }

        [Fact]
        public void GuildInfoStore_ReportsNewAndChangedLocationsOnce()
        {
            var store = new GuildInfoStore();
            store.RecordKioskLocationID(1, 10, 100);
            store.RecordKioskLocationID(2, null, 100);

            Assert.Equal(new Dictionary<int, Tuple<int?, long>> { { 1, Tuple.Create<int?, long>(10, 100) }, { 2, Tuple.Create<int?, long>(null, 100) } },
                store.GetAndResetUpdatedGuilds());
            Assert.Empty(store.GetAndResetUpdatedGuilds());

            // Trace: guild 1 holds 10 at time 100. Location 11 at time 90 is older and is ignored.
            // Location 10 at time 200 is unchanged, so nothing is reported, but the stored time
            // becomes 200.
            store.RecordKioskLocationID(1, 11, 90);
            store.RecordKioskLocationID(1, 10, 200);
            Assert.Empty(store.GetAndResetUpdatedGuilds());

            // Location 11 at 150 is older than the stored 200 and is dropped. Location 11 at 300
            // is newer and is a real change, so it is reported.
            store.RecordKioskLocationID(1, 11, 150);
            Assert.Empty(store.GetAndResetUpdatedGuilds());
            store.RecordKioskLocationID(1, 11, 300);
            Assert.Equal(Tuple.Create<int?, long>(11, 300), store.GetAndResetUpdatedGuilds()[1]);
        }
    }
}
