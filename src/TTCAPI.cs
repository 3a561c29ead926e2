/*
 * Static wrappers over the trade site's web API. Each builds a URL from Constants.SiteUri plus a
 * fixed path and sends a GET or JSON POST through HTTPService. Where a result is returned, the
 * response JSON is deserialized with JavaScriptSerializer into the matching model. Calls block the
 * caller until HTTPService returns, and the methods that return nothing ignore the response.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using ESOTradeDesktop.JsonModels;
using ESOTradeDesktop.Web;
using System.Web.Script.Serialization;

namespace ESOTradeDesktop
{
    public static class TTCAPI
    {
        public static GetClientVersionResult GetTradeClientVersion()
        {
            var jsonSerializer = new JavaScriptSerializer();
            var url = new UriBuilder(Constants.SiteUri) { Path = "/api/GetTradeClientVersion" };
            var recvJson = HTTPService.Get(url.Uri);
            return jsonSerializer.Deserialize<GetClientVersionResult>(recvJson);
        }

        public static CheckAuthorizeResult GetIsUserAuthorizedToPost()
        {
            var url = new UriBuilder(Constants.SiteUri) { Path = "/api/IsUserAuthorizedToPost" };
            var recvJson = HTTPService.Get(url.Uri);
            var jsonSerializer = new JavaScriptSerializer();
            return jsonSerializer.Deserialize<CheckAuthorizeResult>(recvJson);
        }

        public static List<ESOTradeEntry> GetAllPostedTrades()
        {
            // Fetches the full list of posted trades in one request, with no paging parameters.
            var url = new UriBuilder(Constants.SiteUri) { Path = "/api/PC/Trade/GetAllPostedTrades" };
            var recvJson = HTTPService.Get(url.Uri);
            var jsonSerializer = new JavaScriptSerializer();
            return jsonSerializer.Deserialize<List<ESOTradeEntry>>(recvJson);
        }

        public static BulkPostTradeResult PostTrade(IEnumerable<ESOTradeEntry> tradeModels)
        {
            // An empty batch makes no request and returns null, so callers must handle null.
            // Count() and ToList() each enumerate the sequence, so a deferred query runs twice.
            if (tradeModels.Count() == 0)
                return null;

            var url = new UriBuilder(Constants.SiteUri) { Path = "/api/PC/Trade/PostTrade" };
            var recvJson = HTTPService.PostJson(url.Uri, tradeModels.ToList());
            var jsonSerializer = new JavaScriptSerializer();
            return jsonSerializer.Deserialize<BulkPostTradeResult>(recvJson);
        }

        public static void DeleteTrade(IEnumerable<long> ids)
        {
            // An empty id list sends nothing.
            if (ids.Count() == 0)
                return;

            var url = new UriBuilder(Constants.SiteUri) { Path = "/api/PC/Trade/DeleteTrade" };
            HTTPService.PostJson(url.Uri, ids.ToList());
        }

        public static void PostAutoRecordedEntry(IEnumerable<APIAutoRecordEntryModel> entryModels)
        {
            // Empty input sends nothing. Otherwise, entries are ordered by player, item ID,
            // amount, total price, expiry and guild name, so the same set of entries always posts
            // in the same order.
            if (entryModels.Count() == 0)
                return;

            // Sort before sending to server
            entryModels = entryModels.OrderBy(x => x.PlayerID)
                                     .ThenBy(x => x.TradeAsset.Item.ID)
                                     .ThenBy(x => x.TradeAsset.Amount)
                                     .ThenBy(x => x.TradeAsset.TotalPrice)
                                     .ThenBy(x => x.ExpireUnixTime)
                                     .ThenBy(x => x.GuildName);

            var url = new UriBuilder(Constants.SiteUri) { Path = "/api/PC/Trade/PostAutoRecordedEntry" };
            HTTPService.PostJson(url.Uri, entryModels.ToList());
        }

        public static void RecordItemLinks(IEnumerable<string> itemLinks)
        {
            // An empty list of links sends nothing.
            if (itemLinks.Count() == 0)
                return;

            var url = new UriBuilder(Constants.SiteUri) { Path = "/api/PC/Trade/RecordItemLinks" };
            HTTPService.PostJson(url.Uri, itemLinks.ToList());
        }

        public static RequestResult UpdateGuildKioskID(SelfGuildInfo newGuildKioskInfo)
        {
            var url = new UriBuilder(Constants.SiteUri);
            url.Path = "/api/PC/Trade/UpdateGuildKioskID";
            // Only the guild name and kiosk location ID are sent; LastUpdateTimeStamp stays local.
            var model = new UpdateGuildKioskIDModel();
            model.GuildName = newGuildKioskInfo.GuildName;
            model.GuildKioskLocationID = newGuildKioskInfo.KioskLocationID;

            var json = HTTPService.PostJson(url.Uri, model);
            var jsonSerializer = new JavaScriptSerializer();
            return jsonSerializer.Deserialize<RequestResult>(json);
        }

        public static RequestResult UpdatePostsDiscoverTime(List<UpdatePostsDiscoverTimeModel> models)
        {
            var url = new UriBuilder(Constants.SiteUri) { Path = "/api/PC/Trade/UpdatePostsDiscoverTime" };
            // Unlike the batch posts above, this has no empty-list check, so an empty list still
            // makes a request.
            var recvJson = HTTPService.PostJson(url.Uri, models);
            var jsonSerializer = new JavaScriptSerializer();
            return jsonSerializer.Deserialize<RequestResult>(recvJson);
        }

        public static GetGuildIDResult GetGuildID(string guildName)
        {
            var url = new UriBuilder(Constants.SiteUri);
            url.Path = "/api/PC/Trade/GetGuildID";
            // The guild name travels as a guildName query parameter on the GET rather than in a
            // body.
            var parameters = new NameValueCollection();
            parameters["guildName"] = guildName;
            var json = HTTPService.Get(url.Uri, parameters);
            var jsonSerializer = new JavaScriptSerializer();
            return jsonSerializer.Deserialize<GetGuildIDResult>(json);
        }

        public static void VerifyKioskLocation(VerifyKioskLocationModel model)
        {
            var url = new UriBuilder(Constants.SiteUri) { Path = "/api/PC/Trade/VerifyKioskLocation" };
            HTTPService.PostJson(url.Uri, model);
        }
    }
}
