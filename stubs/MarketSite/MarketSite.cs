// Stand-in for the trading site, which can't be had here: a small working replacement on HttpListener at
// http://localhost:PORT/ that answers every path the client calls, with its state in memory. The site's
// sign-in is not rebuilt: a token that this stand-in issued counts as logged in with the game UID set,
// any other token does not.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ESOTradeDesktop.Stubs
{
    public class MarketSite
    {
        private const int GameUIDNotSet = 1001;
        private const int UnregisteredItem = 1002;
        private const int TradeLimitReached = 1003;

        /// <summary>
        /// The paths that answer 401 Unauthorized to a token that this site did not issue.
        /// </summary>
        private static readonly HashSet<string> UserPaths = new HashSet<string> {
            "/api/PC/Trade/GetAllPostedTrades", "/api/PC/Trade/DeleteTrade", "/api/PC/Trade/UpdateGuildKioskID", "/api/PC/Trade/UpdatePostsDiscoverTime"
        };

        private readonly string _priceTableDirectory;
        private readonly string _clientVersion;
        private readonly string _addonVersion;
        private readonly int _tradeLimit;
        private readonly HttpListener _listener = new HttpListener();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        private readonly Dictionary<string, List<Dictionary<string, object>>> _tradesByToken = new Dictionary<string, List<Dictionary<string, object>>>();
        private readonly Dictionary<string, int> _guildIDs = new Dictionary<string, int>();
        private readonly List<object> _autoRecordedEntries = new List<object>();
        private readonly HashSet<string> _itemLinks = new HashSet<string>();
        private readonly Dictionary<int, object> _kioskLocations = new Dictionary<int, object>();
        private long _nextTradeID = 1;

        public MarketSite(int port, string priceTableDirectory, string clientVersion, int tradeLimit, string addonVersion)
        {
            _priceTableDirectory = priceTableDirectory;
            _clientVersion = clientVersion;
            _tradeLimit = tradeLimit;
            _addonVersion = addonVersion;
            _listener.Prefixes.Add(string.Format("http://localhost:{0}/", port));
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (true) {
                HttpListenerContext context;
                try {
                    context = _listener.GetContext();
                }
                catch (Exception) {
                    return;
                }

                try {
                    Handle(context.Request, context.Response);
                }
                catch (Exception ex) {
                    Console.Error.WriteLine(ex);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            var authorization = request.Headers["Authorization"] ?? string.Empty;
            var token = authorization.StartsWith("Bearer ") ? authorization.Substring("Bearer ".Length) : null;
            List<Dictionary<string, object>> trades = null;
            if (token != null)
                _tradesByToken.TryGetValue(token, out trades);

            var path = request.Url.AbsolutePath;
            if (UserPaths.Contains(path) && trades == null) {
                response.StatusCode = 401;
                return;
            }

            object body = null;
            if (request.HttpMethod == "POST") {
                using (var reader = new StreamReader(request.InputStream, request.ContentEncoding)) {
                    body = _json.DeserializeObject(reader.ReadToEnd());
                }
            }

            switch (path) {
                case "/api/GetTradeClientVersion":
                    WriteJson(response, new { IsSuccess = true, ClientVersion = _clientVersion, AddonVersion = _addonVersion, PriceTableVersion = PriceTableVersion() });
                    break;
                case "/Download/PriceTable":
                    WritePriceTableZip(response);
                    break;
                case "/Account/GetAccessToken":
                    var newToken = Guid.NewGuid().ToString("N");
                    _tradesByToken.Add(newToken, new List<Dictionary<string, object>>());
                    response.Redirect(string.Format("http://localhost:{0}/?token={1}", request.QueryString["port"], newToken));
                    break;
                case "/Account/ClientLoginSuccess":
                    Write(response, "text/html", "<html><body>You are logged in to the client. This page can be closed.</body></html>");
                    break;
                case "/api/IsUserAuthorizedToPost":
                    WriteJson(response, new { IsSuccess = true, IsLoggedIn = trades != null, IsGameUIDSet = trades != null });
                    break;
                case "/api/PC/Trade/GetGuildID":
                    var guildName = request.QueryString["guildName"];
                    if (!_guildIDs.ContainsKey(guildName))
                        _guildIDs.Add(guildName, _guildIDs.Count + 1);
                    WriteJson(response, new { IsSuccess = true, GuildID = _guildIDs[guildName] });
                    break;
                case "/api/PC/Trade/GetAllPostedTrades":
                    WriteJson(response, trades);
                    break;
                case "/api/PC/Trade/PostTrade":
                    if (trades == null)
                        WriteJson(response, new { IsSuccess = false, Code = GameUIDNotSet });
                    else
                        WriteJson(response, new { IsSuccess = true, PostTradeResults = ((object[])body).Select(x => PostTrade(trades, (Dictionary<string, object>)x)).ToArray() });
                    break;
                case "/api/PC/Trade/DeleteTrade":
                    var ids = ((object[])body).Select(Convert.ToInt64).ToList();
                    trades.RemoveAll(x => ids.Contains(Convert.ToInt64(x["ID"])));
                    WriteJson(response, new { IsSuccess = true });
                    break;
                case "/api/PC/Trade/UpdateGuildKioskID":
                    var kiosk = (Dictionary<string, object>)body;
                    foreach (var trade in trades.Where(x => Equals(x["GuildName"], kiosk["GuildName"]))) {
                        trade["GuildKioskLocationID"] = kiosk["GuildKioskLocationID"];
                    }
                    WriteJson(response, new { IsSuccess = true });
                    break;
                case "/api/PC/Trade/UpdatePostsDiscoverTime":
                    foreach (Dictionary<string, object> model in (object[])body) {
                        var tradeIDs = ((object[])model["TradeIDs"]).Select(Convert.ToInt64).ToList();
                        foreach (var trade in trades.Where(x => tradeIDs.Contains(Convert.ToInt64(x["ID"])))) {
                            trade["DiscoverUnixTime"] = model["DiscoverTimeStamp"];
                        }
                    }
                    WriteJson(response, new { IsSuccess = true });
                    break;
                case "/api/PC/Trade/PostAutoRecordedEntry":
                    _autoRecordedEntries.AddRange((object[])body);
                    WriteJson(response, new { IsSuccess = true });
                    break;
                case "/api/PC/Trade/RecordItemLinks":
                    _itemLinks.UnionWith(((object[])body).Cast<string>());
                    WriteJson(response, new { IsSuccess = true });
                    break;
                case "/api/PC/Trade/VerifyKioskLocation":
                    var location = (Dictionary<string, object>)body;
                    _kioskLocations[Convert.ToInt32(location["GuildID"])] = location;
                    WriteJson(response, new { IsSuccess = true });
                    break;
                default:
                    response.StatusCode = 404;
                    break;
            }
        }

        /// <summary>
        /// Stores the trade as it was posted, numbered, unless its item has no ID or the trade limit
        /// is reached.
        /// </summary>
        private object PostTrade(List<Dictionary<string, object>> trades, Dictionary<string, object> posted)
        {
            var item = (Dictionary<string, object>)((Dictionary<string, object>)posted["TradeAsset"])["Item"];
            if (!item.ContainsKey("ID") || item["ID"] == null)
                return new { IsSuccess = false, Code = UnregisteredItem };
            if (trades.Count >= _tradeLimit)
                return new { IsSuccess = false, Code = TradeLimitReached };

            var trade = new Dictionary<string, object> { { "ID", _nextTradeID++ } };
            foreach (var pair in posted) {
                trade[pair.Key] = pair.Value;
            }
            trades.Add(trade);
            return new { IsSuccess = true, TradeID = trade["ID"] };
        }

        private int PriceTableVersion()
        {
            var path = Path.Combine(_priceTableDirectory, "PriceTable.lua");
            if (!File.Exists(path))
                return 0;
            var firstLine = File.ReadLines(path).FirstOrDefault() ?? string.Empty;
            int version;
            return int.TryParse(firstLine.Replace("--Version = ", string.Empty), out version) ? version : 0;
        }

        private void WritePriceTableZip(HttpListenerResponse response)
        {
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true)) {
                foreach (var file in Directory.GetFiles(_priceTableDirectory, "*.lua")) {
                    using (var entry = archive.CreateEntry(Path.GetFileName(file)).Open())
                    using (var source = File.OpenRead(file)) {
                        source.CopyTo(entry);
                    }
                }
            }
            response.ContentType = "application/zip";
            response.ContentLength64 = zip.Length;
            zip.WriteTo(response.OutputStream);
        }

        private void WriteJson(HttpListenerResponse response, object value)
        {
            Write(response, "application/json; charset=utf-8", _json.Serialize(value));
        }

        private static void Write(HttpListenerResponse response, string contentType, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
