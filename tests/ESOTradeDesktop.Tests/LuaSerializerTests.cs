/*
 * Parses the SavedVars text with LuaSerializer into SavedVarModel and checks that each kind of Lua
 * value lands in the model. It also checks that text which is not one bare table throws
 * FormatException. Parse also feeds SiteTests and TradeEntryTests.
 */
using System;
using System.Linq;
using ESOTradeDesktop.LuaModels;
using Lua;
using Xunit;

namespace ESOTradeDesktop.Tests
{
    public class LuaSerializerTests
    {
        internal static SavedVarModel Parse(long now)
        {
            var text = SavedVars.Text(now);
            // The substring starts at the first brace, which drops the TamrielTradeCentreVars
            // assignment, because the serializer takes only the table; the first malformed case
            // below shows that the assignment form throws.
            return new LuaSerializer().Deserialize<SavedVarModel>(text.Substring(text.IndexOf("{")));
        }

        [Fact]
        public void Deserialize_SavedVariables_FillsTheModels()
        {
            var accountWide = Parse(1700000000).Default["@seller"].AccountWide;

            Assert.Equal(12, accountWide.ActualVersion);
            Assert.Equal(ServerRegion.NA, accountWide.ServerRegion);
            Assert.Equal("en", accountWide.ClientCulture);
            Assert.True(accountWide.Settings.EnableAutoRecordStoreEntries);
            Assert.False(accountWide.Settings.EnableSelfEntriesUpload);
            Assert.Null(accountWide.EUData);

            // The key has escaped quotes in the Lua text, so this lookup works only if the
            // serializer turns each \" back into a quote.
            var guild = accountWide.NAData.Guilds["Traders of \"Vivec\""];
            Assert.Equal(42, guild.KioskLocationID);
            Assert.Equal(1700000000 - 100, guild.LastFullScan);
            Assert.Equal(new long[] { 9001, 0, 9003, 9004 }, guild.Entries.Select(x => x.UID));
            Assert.Equal("Rubedite Ingot", guild.Entries[0].Name);
            Assert.Equal(new int?[] { 9, 3 }, guild.Entries[0].PotionEffects);
            Assert.Null(guild.Entries[2].ID);
            Assert.Null(guild.Entries[2].TraitID);
            // The text writes 1.5e3 here and 0x10 below, so exponent and hex numbers are read as
            // 1500 and 16.
            Assert.Equal(1500, guild.Entries[3].TotalPrice);
            Assert.Equal(new int?[] { 12, 4 }, guild.Entries[3].MasterWritInfo.RequiredPotionEffectIDs);
            Assert.Equal(16, guild.Entries[3].MasterWritInfo.NumVoucher);

            var listings = accountWide.NAData.AutoRecordEntries.Guilds["Market"].PlayerListings["@other"];
            Assert.Equal(6, listings.Count);
            Assert.Equal("Essence of Health", listings[0].Name);
            // Unkeyed rows with bare field names and single-quoted strings are read as well, and
            // the expire time is still now plus 86407, not yet rounded.
            Assert.Equal(1700000000 + 86407, listings[0].ExpireTime);
        }

        [Theory]
        [InlineData("TamrielTradeCentreVars = { }")]
        [InlineData("{ [\"a\"] = 1")]
        [InlineData("{ [\"a\"] = \"open }")]
        public void Deserialize_TextThatIsNotATable_Throws(string text)
        {
            Assert.Throws<FormatException>(() => new LuaSerializer().Deserialize<SavedVarModel>(text));
        }
    }
}
