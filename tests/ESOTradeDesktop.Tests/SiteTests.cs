using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using ESOTradeDesktop.JsonModels;
using ESOTradeDesktop.Properties;
using ESOTradeDesktop.Stubs;
using ESOTradeDesktop.Web;
using Xunit;

namespace ESOTradeDesktop.Tests
{
    public sealed class SiteFixture : IDisposable
    {
        public readonly MarketSite Site;

        public SiteFixture()
        {
            // Touching TestEnvironment runs its static constructor, which points both site
            // addresses at SitePort before Constants reads them.
            TestEnvironment.Init();
            var priceTableDirectory = Path.Combine(Path.GetTempPath(), "ESOTradeDesktop.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(priceTableDirectory);
            File.WriteAllText(Path.Combine(priceTableDirectory, "PriceTable.lua"), "--Version = 3\n");
            Site = new MarketSite(TestEnvironment.SitePort, priceTableDirectory, "1.0.0.0", 3, "2.1");
            Site.Start();
        }

        /// <summary>
        /// Asks the site for a token as the browser does, and reads it from the redirect.
        /// </summary>
        public static string IssueToken()
        {
            var request = (HttpWebRequest)WebRequest.Create(new Uri(Constants.SiteUri, "/Account/GetAccessToken?port=1&platform=PC"));
            // Redirects are not followed, so the token can be read from the Location header of the
            // site's reply.
            request.AllowAutoRedirect = false;
            using (var response = request.GetResponse()) {
                return HttpUtility.ParseQueryString(new Uri(response.Headers["Location"]).Query)["token"];
            }
        }

        public void Dispose()
        {
            Site.Stop();
        }
    }

    [Collection("Settings")]
    public class SiteTests : IClassFixture<SiteFixture>
    {
        [Fact]
        public void PostedTradesComeBackWithTheirIDsUntilDeleted()
        {
            HTTPService.BearerToken = SiteFixture.IssueToken();
            var now = Util.UtcDateTimeToTimeStamp(DateTime.UtcNow);
            var guild = LuaSerializerTests.Parse(now).Default["@seller"].AccountWide.NAData.Guilds["Traders of \"Vivec\""];
            // ParseFromLua keeps the entries with IDs 100 and 104. The first is then given ID 999,
            // and it still matches at the IsEntryEqual check because that check ignores the trade
            // ID.
            var entries = ESOTradeEntry.ParseFromLua(guild, "Vivec", 3).ToList();
            entries[0].ID = 999;

            var result = TTCAPI.PostTrade(entries);

            Assert.True(result.IsSuccess);
            Assert.All(result.PostTradeResults, x => Assert.True(x.IsSuccess));
            var posted = TTCAPI.GetAllPostedTrades();
            Assert.Equal(result.PostTradeResults.Select(x => (long?)x.TradeID), posted.Select(x => x.ID));
            Assert.True(posted[0].IsEntryEqual(entries[0]));
            // The item name does not come back from the site, while kiosk location 42 is taken
            // from the guild.
            Assert.Null(posted[0].TradeAsset.Item.Name);
            Assert.Equal(42, posted[1].GuildKioskLocationID);

            TTCAPI.DeleteTrade(new[] { posted[0].ID.Value });
            Assert.Equal(posted[1].ID, Assert.Single(TTCAPI.GetAllPostedTrades()).ID);
        }

        [Fact]
        public void PostTrade_ReportsUnregisteredItemsTheTradeLimitAndAMissingLogin()
        {
            HTTPService.BearerToken = SiteFixture.IssueToken();
            // Four registered items, with one lacking an item ID put in front. With the fixture's
            // limit of 3, results 1 to 3 succeed and result 4 hits the limit, so the unregistered
            // entry uses no slot.
            var entries = Enumerable.Range(1, 4).Select(x => MatchingTests.Entry(1, x, 1, 10)).ToList();
            entries.Insert(0, MatchingTests.Entry(1, 9, 1, 10, itemID: null));

            var results = TTCAPI.PostTrade(entries).PostTradeResults;

            Assert.Equal(ErrorCodes.UnregisteredItem, results[0].Code);
            Assert.All(results.Skip(1).Take(3), x => Assert.True(x.IsSuccess));
            Assert.False(results[4].IsSuccess);
            Assert.Equal(ErrorCodes.TradeLimitReached, results[4].Code);

            // With a token the site never issued, the whole request fails with GameUIDNotSet
            // instead of failing entry by entry.
            HTTPService.BearerToken = "unknown";
            var refused = TTCAPI.PostTrade(entries);
            Assert.False(refused.IsSuccess);
            Assert.Equal(ErrorCodes.GameUIDNotSet, refused.Code);
        }

        [Fact]
        public void GetGuildID_IsStablePerName()
        {
            var id = TTCAPI.GetGuildID("Traders of \"Vivec\" & Co").GuildID;

            Assert.Equal(id, TTCAPI.GetGuildID("Traders of \"Vivec\" & Co").GuildID);
            Assert.NotEqual(id, TTCAPI.GetGuildID("Market").GuildID);
        }

        [Fact]
        public void GetTradeClientVersion_AnnouncesTheVersions()
        {
            var result = TTCAPI.GetTradeClientVersion();

            Assert.True(result.IsSuccess);
            Assert.Equal("1.0.0.0", result.ClientVersion);
            Assert.Equal(3, result.PriceTableVersion);
        }

        [Fact]
        public void Login_WithAnIssuedToken_SavesItUntilLogout()
        {
            var token = SiteFixture.IssueToken();
            bool? status = null;
            EventHandler<bool> handler = (sender, e) => status = e;
            // WELTERIXCmd.Instance is shared, so the handler is removed in finally and does not
            // catch later tests' events.
            WELTERIXCmd.Instance.LoginStatusChanged += handler;
            try {
                Assert.True(WELTERIXCmd.Instance.Login(token));
                Assert.True(WELTERIXCmd.Instance.IsLoggedIn);
                // A successful Login stores the token in Settings and raises LoginStatusChanged
                // with true. Logout clears both and raises false.
                Assert.Equal(token, Settings.Default.AccessToken);
                Assert.True(status);

                WELTERIXCmd.Instance.Logout();
                Assert.False(WELTERIXCmd.Instance.IsLoggedIn);
                Assert.True(string.IsNullOrEmpty(Settings.Default.AccessToken));
                Assert.False(status);
                Assert.False(TTCAPI.GetIsUserAuthorizedToPost().IsLoggedIn);
            }
            finally {
                WELTERIXCmd.Instance.LoginStatusChanged -= handler;
            }
        }

        [Fact]
        public void Login_WithAnUnknownOrEmptyToken_Fails()
        {
            Assert.False(WELTERIXCmd.Instance.Login("unknown"));
            Assert.False(WELTERIXCmd.Instance.Login(string.Empty));
            Assert.False(WELTERIXCmd.Instance.IsLoggedIn);
        }
    }
}
