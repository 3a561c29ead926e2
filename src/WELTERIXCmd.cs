/*
 * Runs a desktop client's sync cycle through one shared instance. Initialize asks the server
 * whether a newer client exists and, if so, starts an embedded updater and exits; otherwise it may
 * refresh a local price table, restores a saved login, and does a first pass over the game's
 * saved-variables Lua file. A FileSystemWatcher reruns that pass whenever the file is written, and
 * a two-hour timer reruns the price-table refresh. Each pass posts auto-recorded store entries in
 * batches and, when logged in, compares the user's own listings with the server copy in
 * _currentListings to delete, post, and correct kiosk and discover-time data. Progress goes out
 * through the Status and IsBusy properties and events, and console messages go to MessageReceived
 * or, when it has no subscriber, to a bounded buffer that ReadBuffer drains.
 */
using ESOTradeDesktop.JsonModels;
using ESOTradeDesktop.LuaModels;
using ESOTradeDesktop.Resources;
using Lua;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using System.Timers;
using System.Windows;

namespace ESOTradeDesktop
{
    public class WELTERIXCmd
    {

        /// <summary>
        /// Created in Initialize and null before that, which is why the finalizer checks it.
        /// </summary>
        private FileSystemWatcher _watcher;
        /// <summary>
        /// Server copy of the user's own posted trades. RetrieveAllCurrentListings replaces it, and
        /// PostTrade, DeleteTrade and UpdateGuildKioskID keep it in step. ParseAndUpload only reads
        /// it once _hasRetrievedAllCurrentListings is true.
        /// </summary>
        private List<ESOTradeEntry> _currentListings;
        /// <summary>
        /// Serializes ParseAndUpload passes, which can start from Initialize and from watcher
        /// events on other threads.
        /// </summary>
        private object _updateTradeListLock;
        /// <summary>
        /// Holds messages only while no MessageReceived handler is attached. SendMessage and
        /// ReadBuffer both lock on its ICollection.SyncRoot.
        /// </summary>
        private Queue<ConsoleMessage> _messageBuffer;
        /// <summary>
        /// Set by RequestStop and checked before each batch in ParseAndUpload. Nothing here sets it
        /// back to false.
        /// </summary>
        private bool _isStopping;
        /// <summary>
        /// Cleared on login and logout, so the next pass fetches the listings for the current
        /// account again.
        /// </summary>
        private bool _hasRetrievedAllCurrentListings;
        /// <summary>
        /// Takes kiosk locations per guild ID during parsing; VerifyGuildKioskID later collects the
        /// updated ones through GetAndResetUpdatedGuilds.
        /// </summary>
        private GuildInfoStore _guildInfoStore;
        /// <summary>
        /// Caches guild-name-to-ID answers from the server. Entries are never removed, so after a
        /// successful lookup each name is fetched once per run.
        /// </summary>
        private Dictionary<string, int> _guildNameIDDict;

        /// <summary>
        /// Assigned once by the static constructor. The instance constructor is private, so this is
        /// the only instance.
        /// </summary>
        public static WELTERIXCmd Instance { get; private set; }

        public bool IsLoggedIn { get; private set; }

        public bool IsBusy { get; private set; }

        public string Status { get; private set; }

        /// <summary>
        /// These events are raised synchronously on the thread that changes the state, which can be
        /// a watcher or timer thread rather than the thread that called Initialize.
        /// </summary>
        public event EventHandler<bool> IsBusyChanged;
        public event EventHandler<string> StatusChanged;
        public event EventHandler<ConsoleMessage> MessageReceived;
        public event EventHandler<DateTime> DataSynced;
        public event EventHandler<bool> LoginStatusChanged;

        /// <summary>
        /// Leaves _currentListings and _watcher null. Initialize creates the watcher, and
        /// RetrieveAllCurrentListings fills the listings.
        /// </summary>
        private WELTERIXCmd()
        {
            this.IsLoggedIn = false;
            this._hasRetrievedAllCurrentListings = false;
            this._updateTradeListLock = new object();
            this._messageBuffer = new Queue<ConsoleMessage>();
            this._guildInfoStore = new GuildInfoStore();
            this._guildNameIDDict = new Dictionary<string, int>();

        }

        /// <summary>
        /// Releases the watcher only if Initialize got far enough to create it.
        /// </summary>
        ~WELTERIXCmd()
        {
            if (_watcher != null)
            {
                _watcher.Dispose();
            }
        }

        static WELTERIXCmd()
        {
            Instance = new WELTERIXCmd();
        }

        /// <summary>
        /// Only raises a flag. A batch call that is already running still finishes, and the loops
        /// stop before the next one.
        /// </summary>
        public void RequestStop()
        {
            this._isStopping = true;
        }

        /// <summary>
        /// Runs synchronously and in order. The update check can end the process before anything
        /// else happens. Login comes before the first ParseAndUpload so the user's own listings can
        /// sync on that pass. The watcher starts only after that first pass. Each call creates a
        /// new watcher and a new timer.
        /// </summary>
        public void Initialize()
        {
            UpdateStatus(StringResource.Ready);
            CheckForUpdate();
            if (Properties.Settings.Default.EnableItemPriceUpdate)
            {
                UpdatePriceTable();
            }
            if (!string.IsNullOrEmpty(Properties.Settings.Default.AccessToken))
            {
                Login(Properties.Settings.Default.AccessToken);
            }
            // The first pass picks up any file changes made while the client was not running.
            ParseAndUpload();
            SendMessage("WELTERIX localization google sheet (https://localization.example/sheet)");
            // Watches a single file, Constants.SavedVariableFileName, in the saved-variables
            // directory.
            this._watcher = new FileSystemWatcher();
            this._watcher.Path = Constants.SavedVariableDirectory;
            this._watcher.Filter = Constants.SavedVariableFileName;
            // Only last-write changes raise events. One save can raise Changed more than once, and
            // each event starts its own pass, which waits on the lock.
            this._watcher.NotifyFilter = NotifyFilters.LastWrite;
            this._watcher.Changed += SavedVarFile_Changed;
            this._watcher.EnableRaisingEvents = true;

            // 1000 * 60 * 60 * 2 = 7,200,000 ms, which is two hours. AutoReset defaults to true,
            // so the timer keeps firing at that interval.
            var timer = new System.Timers.Timer(1000 * 60 * 60 * 2);
            timer.Elapsed += PriceTableTimerElapsed;
            timer.Start();
        }

        /// <summary>
        /// Copies and clears the queue under one lock, so each buffered message is handed out once.
        /// Returns an empty array when nothing is buffered.
        /// </summary>
        public IEnumerable<ConsoleMessage> ReadBuffer()
        {
            ConsoleMessage[] output;
            lock (((System.Collections.ICollection)this._messageBuffer).SyncRoot)
            {
                output = this._messageBuffer.ToArray();
                this._messageBuffer.Clear();
            }
            return output;
        }

        #region Client Functions
        private void SendMessage(string msg)
        {
            SendMessage(msg, MessageType.Normal);
        }

        /// <summary>
        /// With a handler attached, the message goes straight to it and is never buffered.
        /// Otherwise it is queued, and once the count passes Constants.MessageListMaxCount the
        /// oldest is dropped. For example, with a maximum of 3, a fourth message pushes out the
        /// first.
        /// </summary>
        private void SendMessage(string msg, MessageType msgType)
        {
            var message = new ConsoleMessage(msg, msgType);
            if (MessageReceived != null)
            {
                MessageReceived.Invoke(this, message);
            }
            else
            {
                lock (((System.Collections.ICollection)this._messageBuffer).SyncRoot)
                {
                    this._messageBuffer.Enqueue(message);
                    if (this._messageBuffer.Count > Constants.MessageListMaxCount)
                    {
                        this._messageBuffer.Dequeue();
                    }
                }
            }
        }

        /// <summary>
        /// Allows up to 10 attempts with a 10-second sleep after each failure, so an unreachable
        /// server blocks for about 100 seconds before the message box and exit code 1.
        /// </summary>
        private void CheckForUpdate()
        {
            UpdateStatus(StringResource.MsgConnectingToServer);
            bool hasConnected = false;
            GetClientVersionResult webApiResult = null;
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    webApiResult = TTCAPI.GetTradeClientVersion();
                    hasConnected = true;
                }
                catch (Exception ex)
                {
                    Util.LogError(ex);
                    SendMessage(StringResource.ErrorCantConnectToServer, MessageType.Warning);
                    Thread.Sleep(10000);
                    continue;
                }
                // Reached only after a successful call, which ends the retry loop.
                break;
            }

            if (!hasConnected)
            {
                MessageBox.Show(StringResource.ErrorCantConnectToServer);
                Environment.Exit(1);
            }

            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            string resourcePrefix = "ESOTradeDesktop.Updater";
            string[] resourceFiles = { "AutoUpdate.exe", "AutoUpdate.exe.config" };
            if (new Version(webApiResult.ClientVersion) > assembly.GetName().Version)
            {
                if (MessageBox.Show(StringResource.MsgLatestVersionRequired, StringResource.Update, MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                {
                    Environment.Exit(0);
                }

                Directory.CreateDirectory(Constants.UpdaterDir);
                foreach (string file in resourceFiles)
                {
                    using (System.IO.Stream resource = assembly.GetManifestResourceStream(string.Format("{0}.{1}", resourcePrefix, file)))
                    {
                        using (FileStream dest = new FileStream(Path.Combine(Constants.UpdaterDir, file), FileMode.Create))
                        {
                            resource.CopyTo(dest);
                        }
                    }
                }

                if (!File.Exists(Constants.UpdaterPath))
                {
                    MessageBox.Show(StringResource.ErrorUpdaterMissing);
                    Environment.Exit(2);
                }

                // Passes this process's ID to the updater as ParentProcessID, then exits.
                Process.Start(Constants.UpdaterPath, string.Format("ParentProcessID={0}", Process.GetCurrentProcess().Id));
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Returns true only when the server reports success, a logged-in user and a set game UID.
        /// Only then is the token saved and the listing cache marked stale. An empty token, a
        /// rejected token or an exception returns false. The finally block clears IsBusy and resets
        /// the status on every path, including the early return.
        /// </summary>
        public bool Login(string token)
        {
            try
            {
                UpdateIsBusy(true);
                SendMessage(StringResource.MsgCheckingLogin);
                UpdateStatus(StringResource.MsgCheckingLogin);
                if (string.IsNullOrEmpty(token))
                {
                    return false;
                }

                // Set before the authorization call, which is the request that uses this bearer
                // token.
                Web.HTTPService.BearerToken = token;
                var userAuthorizationResult = TTCAPI.GetIsUserAuthorizedToPost();
                if (userAuthorizationResult.IsSuccess && userAuthorizationResult.IsLoggedIn && userAuthorizationResult.IsGameUIDSet)
                {
                    SendMessage(StringResource.MsgLoginSuccessful, MessageType.Success);
                    IsLoggedIn = true;
                    this.LoginStatusChanged?.Invoke(this, true);
                    this._hasRetrievedAllCurrentListings = false;
                    Properties.Settings.Default.AccessToken = token;
                    Properties.Settings.Default.Save();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Util.LogError(ex);
                SendMessage(StringResource.ErrorLoginFailed);
            }
            finally
            {
                UpdateIsBusy(false);
                UpdateStatus(StringResource.Ready);
            }
            return false;
        }

        /// <summary>
        /// Clears the session flag, the bearer token and the saved token together, so no token is
        /// restored on the next Initialize.
        /// </summary>
        public void Logout()
        {
            IsLoggedIn = false;
            this._hasRetrievedAllCurrentListings = false;
            Web.HTTPService.BearerToken = null;
            Properties.Settings.Default.AccessToken = null;
            Properties.Settings.Default.Save();
            this.LoginStatusChanged?.Invoke(this, false);
            SendMessage(StringResource.MsgLoggedOut, MessageType.Success);
        }

        /// <summary>
        /// Replaces the whole cache on success. On failure the flag stays false, so ParseAndUpload
        /// skips the listing comparison and the next pass tries the fetch again. Exceptions are
        /// reported, not rethrown.
        /// </summary>
        private void RetrieveAllCurrentListings()
        {
            UpdateIsBusy(true);
            try
            {
                this._currentListings = TTCAPI.GetAllPostedTrades();
                this._hasRetrievedAllCurrentListings = true;
            }
            catch (Exception ex)
            {
                this._hasRetrievedAllCurrentListings = false;
                SendMessage(StringResource.ErrorFailedToSyncListings, MessageType.Error);
                Util.LogError(ex);
            }
            UpdateIsBusy(false);
            UpdateStatus(StringResource.Ready);
        }

        /// <summary>
        /// Reads the installed version from the price table's first line, written as "--Version =
        /// N". For example, "--Version = 42" gives 42. A missing file, or a first line without that
        /// prefix, gives 0, so any server version above 0 triggers a download.
        /// </summary>
        private void UpdatePriceTable()
        {
            var startString = "--Version = ";
            var site = new UriBuilder(Constants.SiteUri);

            UpdateStatus(StringResource.MsgUpdatingItemPrice);
            UpdateIsBusy(true);

            var currentItemPriceVersion = 0;
            if (File.Exists(Constants.PriceTablePath))
            {
                using (var reader = new StreamReader(Constants.PriceTablePath))
                {
                    var readResult = reader.ReadLine();
                    if (readResult.StartsWith(startString))
                    {
                        currentItemPriceVersion = int.Parse(readResult.Replace(startString, string.Empty));
                    }
                }
            }

            // A relative path, so the zip lands in the process's current working directory. The
            // finally block deletes it whether extraction succeeded or failed.
            var tempFilename = "PriceTable.zip";
            try
            {
                var result = TTCAPI.GetTradeClientVersion();
                if (result.IsSuccess)
                {
                    if (result.PriceTableVersion > currentItemPriceVersion)
                    {
                        site.Path = "/Download/PriceTable";
                        using (var client = new WebClient())
                        {
                            client.DownloadFile(site.Uri, tempFilename);
                        }

                        // Removes the old price table and every file matching
                        // ItemLookUpTablePattern first, because ZipFile.ExtractToDirectory throws
                        // when a target file already exists.
                        File.Delete(Constants.PriceTablePath);
                        foreach (string file in Directory.GetFiles(Constants.AddonDirectory, Constants.ItemLookUpTablePattern))
                        {
                            File.Delete(file);
                        }
                        ZipFile.ExtractToDirectory(tempFilename, Constants.AddonDirectory);
                        SendMessage(StringResource.MsgUpdateItemPriceSuccess, MessageType.Success);
                    }
                    else
                    {
                        SendMessage(StringResource.MsgItemPriceNoUpdateNeeded, MessageType.Success);
                    }
                }
                else
                {
                    SendMessage(StringResource.MsgUpdateItemPriceFail, MessageType.Error);
                }
            }
            catch (Exception ex)
            {
                SendMessage(StringResource.MsgUpdateItemPriceFail, MessageType.Error);
                Util.LogError(ex);
            }
            finally
            {
                if (File.Exists(tempFilename))
                {
                    File.Delete(tempFilename);
                }
            }

            // Reached on every path, since the catch swallows exceptions from the download and
            // extraction.
            UpdateIsBusy(false);
            UpdateStatus(StringResource.Ready);
        }

        /// <summary>
        /// Sits outside any try, so a failed lookup propagates to ParseAndUpload's catch and ends
        /// that pass. A failed lookup is not cached.
        /// </summary>
        private int GetGuildID(string guildName)
        {
            if (this._guildNameIDDict.ContainsKey(guildName))
            {
                return this._guildNameIDDict[guildName];
            }

            var result = TTCAPI.GetGuildID(guildName);
            int id = result.GuildID;
            this._guildNameIDDict[guildName] = id;
            return id;
        }

        /// <summary>
        /// Matches results to entries by position: result i belongs to the i-th element of
        /// tradeModels, so results must come back in posting order. Successful entries get their
        /// server TradeID and join _currentListings. tradeModels is a lazy Skip/Take, so Count and
        /// ElementAt enumerate it again each time.
        /// </summary>
        private void PostTrade(IEnumerable<ESOTradeEntry> tradeModels)
        {
            if (tradeModels.Count() == 0)
            {
                return;
            }

            UpdateStatus(StringResource.MsgPostingTrade);
            try
            {
                var bulkPostResult = TTCAPI.PostTrade(tradeModels);
                if (bulkPostResult.IsSuccess)
                {
                    for (int i = 0; i < bulkPostResult.PostTradeResults.Length; i++)
                    {
                        var postTradeResult = bulkPostResult.PostTradeResults[i];
                        var tradeModel = tradeModels.ElementAt(i);
                        if (postTradeResult.IsSuccess)
                        {
                            tradeModel.ID = postTradeResult.TradeID;
                            this._currentListings.Add(tradeModel);
                            SendMessage(string.Format(StringResource.MsgPostTradeSuccess, tradeModel.TradeAsset.Item.Name), MessageType.Success);
                        }
                        else
                        {
                            switch (postTradeResult.Code)
                            {
                                // A rejection for an unregistered item is dropped with no message.
                                case ErrorCodes.UnregisteredItem:
                                    break;
                                case ErrorCodes.TradeLimitReached:
                                    SendMessage(StringResource.ErrorTradeListLimitReached, MessageType.Error);
                                    break;
                                default:
                                    SendMessage(StringResource.MsgUnknownError, MessageType.Error);
                                    Util.LogMsg("Unknown code detected: " + postTradeResult.Code);
                                    break;
                            }
                        }
                    }
                }
                else
                {
                    switch (bulkPostResult.Code)
                    {
                        case ErrorCodes.GameUIDNotSet:
                            SendMessage(StringResource.ErrorGameUIDNotSet, MessageType.Error);
                            break;
                        case ErrorCodes.TradeLimitReached:
                            SendMessage(StringResource.ErrorTradeListLimitReached, MessageType.Error);
                            break;
                        case ErrorCodes.PostTradeDenied:
                            // Includes the server's CaseID in the message shown for a denied post.
                            SendMessage(string.Format(StringResource.ErrorVPNNotAllowedToPost, bulkPostResult.CaseID), MessageType.Error);
                            break;
                        default:
                            SendMessage(StringResource.MsgUnknownError, MessageType.Error);
                            Util.LogMsg("Unknown code detected: " + bulkPostResult.Code);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                SendMessage(StringResource.MsgPostTradeFail, MessageType.Error);
                Util.LogError(ex);
            }

            UpdateStatus(StringResource.Ready);
        }

        /// <summary>
        /// Sends the IDs of entries that have one, then removes every given entry from the cache
        /// and counts all of them in the success message. If the call throws, nothing is removed.
        /// </summary>
        private void DeleteTrade(IEnumerable<ESOTradeEntry> tradeEntries)
        {
            if (tradeEntries.Count() == 0)
            {
                return;
            }

            UpdateStatus(StringResource.MsgDeletingTrade);
            try
            {
                TTCAPI.DeleteTrade(tradeEntries.Where(x => x.ID.HasValue).Select(x => x.ID.Value));
                foreach (var entry in tradeEntries)
                {
                    this._currentListings.Remove(entry);
                }
                SendMessage(string.Format(StringResource.MsgXTradeDeleted, tradeEntries.Count()), MessageType.Success);
            }
            catch (Exception ex)
            {
                SendMessage(StringResource.MsgDeleteTradeFail, MessageType.Error);
                Util.LogError(ex);
            }

            UpdateStatus(StringResource.Ready);
        }

        /// <summary>
        /// On success, raises LatestAutoRecordDiscoverUnixTime to the newest DiscoverUnixTime in
        /// the batch, and Math.Max keeps it from going back. For example, a batch maximum of 1700
        /// against a stored 1800 keeps 1800. The setting is saved at the end of ParseAndUpload.
        /// </summary>
        private void PostAutoRecordedEntry(IEnumerable<APIAutoRecordEntryModel> entryModels)
        {
            if (entryModels.Count() == 0)
            {
                return;
            }

            UpdateStatus(StringResource.MsgPostingTrade);
            try
            {
                TTCAPI.PostAutoRecordedEntry(entryModels);
                Properties.Settings.Default.LatestAutoRecordDiscoverUnixTime = Math.Max(entryModels.Max(x => x.DiscoverUnixTime), Properties.Settings.Default.LatestAutoRecordDiscoverUnixTime);
                foreach (var entry in entryModels)
                {
                    SendMessage(string.Format(StringResource.MsgPostTradeSuccess, entry.TradeAsset.Item.Name), MessageType.Success);
                }
            }
            catch (WebException ex)
            {
                // An HTTP error status is reported as an out-of-date client and is not logged.
                // Other web failures are logged.
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    SendMessage(StringResource.ErrorClientOutOfDate, MessageType.Error);
                }
                else
                {
                    SendMessage(StringResource.MsgPostTradeFail, MessageType.Error);
                    Util.LogError(ex);
                }
            }
            catch (Exception ex)
            {
                SendMessage(StringResource.MsgPostTradeFail, MessageType.Error);
                Util.LogError(ex);
            }
            UpdateStatus(StringResource.Ready);
        }

        /// <summary>
        /// Sends each distinct item link in the batch once. Failures are only logged, and no
        /// message is shown.
        /// </summary>
        private void UploadUnregisteredItemLinks(IEnumerable<ESOTradeEntry> tradeEntries)
        {
            if (tradeEntries.Count() == 0)
            {
                return;
            }

            UpdateStatus(StringResource.MsgPostingTrade);
            try
            {
                TTCAPI.RecordItemLinks(tradeEntries.Select(x => x.TradeAsset.Item.ItemLink).Distinct());
            }
            catch (Exception ex)
            {
                Util.LogError(ex);
            }

            UpdateStatus(StringResource.Ready);
        }

        /// <summary>
        /// On success, sets the kiosk ID of every cached listing in that guild, so the next pass's
        /// server-side comparison sees the new value.
        /// </summary>
        private void UpdateGuildKioskID(SelfGuildInfo newGuildKioskInfo)
        {
            UpdateStatus(StringResource.MsgUpdatingKioskLocation);
            try
            {
                var result = TTCAPI.UpdateGuildKioskID(newGuildKioskInfo);
                if (result.IsSuccess)
                {
                    foreach (var entry in this._currentListings)
                    {
                        if (entry.GuildName == newGuildKioskInfo.GuildName)
                        {
                            entry.GuildKioskLocationID = newGuildKioskInfo.KioskLocationID;
                        }
                    }
                    SendMessage(StringResource.MsgUpdateKioskLocationSuccessful, MessageType.Success);
                }
            }
            catch (Exception ex)
            {
                SendMessage(StringResource.MsgUpdateKioskLocationFail, MessageType.Error);
                Util.LogError(ex);
            }
            UpdateStatus(StringResource.Ready);
        }

        /// <summary>
        /// Sends one verification per guild that GuildInfoStore reports as updated, passing the two
        /// tuple items with the guild ID. An exception stops the loop at that guild.
        /// </summary>
        private void VerifyGuildKioskID()
        {
            UpdateStatus(StringResource.MsgUpdatingKioskLocation);
            try
            {
                var updatedDict = this._guildInfoStore.GetAndResetUpdatedGuilds();
                foreach (int guildID in updatedDict.Keys)
                {
                    var kioskUpdateInfo = updatedDict[guildID];
                    TTCAPI.VerifyKioskLocation(new VerifyKioskLocationModel(guildID, kioskUpdateInfo.Item1, kioskUpdateInfo.Item2));
                    SendMessage(StringResource.MsgUpdateKioskLocationSuccessful, MessageType.Success);
                }
            }
            catch (Exception ex)
            {
                SendMessage(StringResource.MsgUpdateKioskLocationFail, MessageType.Error);
                Util.LogError(ex);
            }
            UpdateStatus(StringResource.Ready);
        }

        /// <summary>
        /// Builds one model per new timestamp, holding the IDs of the entries that should move to
        /// it, and sends them all in one call. Only a successful result updates the local entries'
        /// DiscoverUnixTime.
        /// </summary>
        private void UpdatePostsDiscoverTime(Dictionary<long, List<ESOTradeEntry>> discoverTimeUpdateDict)
        {
            UpdateStatus(StringResource.MsgUpdatingGuildInfo);
            var models = new List<UpdatePostsDiscoverTimeModel>();
            foreach (var time in discoverTimeUpdateDict.Keys)
            {
                var entries = discoverTimeUpdateDict[time];
                var model = new UpdatePostsDiscoverTimeModel();
                model.DiscoverTimeStamp = time;
                model.TradeIDs = entries.Where(x => x.ID.HasValue).Select(x => x.ID.Value).ToArray();
                models.Add(model);
            }
            try
            {
                var result = TTCAPI.UpdatePostsDiscoverTime(models);
                if (result.IsSuccess)
                {
                    foreach (var time in discoverTimeUpdateDict.Keys)
                    {
                        foreach (var entry in discoverTimeUpdateDict[time])
                        {
                            entry.DiscoverUnixTime = time;
                        }
                    }
                    SendMessage(StringResource.MsgUpdateGuildInfoSuccessful, MessageType.Success);
                }
            }
            catch (Exception ex)
            {
                SendMessage(StringResource.MsgUpdateGuildInfoFail, MessageType.Error);
                Util.LogError(ex);
            }
            UpdateStatus(StringResource.Ready);
        }

        private void ParseAndUpload()
        {
            var savedVariableFile = Path.Combine(Constants.SavedVariableDirectory, Constants.SavedVariableFileName);
            if (!File.Exists(savedVariableFile))
            {
                return;
            }

            // Checked before taking the lock. A region change closes the client without parsing
            // anything.
            if (Util.GetServerRegion() != Constants.ServerRegion)
            {
                MessageBox.Show(StringResource.ErrorServerRegionChanged);
                Environment.Exit(0);
            }

            lock (this._updateTradeListLock)
            {
                bool isVerifyGuildKioskNeeded = false;
                UpdateIsBusy(true);
                try
                {
                    var luaSerializer = new Lua.LuaSerializer();
                    var saveVarContent = Util.ReadFile(savedVariableFile);
                    // This return, like any other exit from the try, still runs the finally block
                    // that clears IsBusy. It also skips the settings save after the lock.
                    if (string.IsNullOrEmpty(saveVarContent) || saveVarContent.IndexOf("{") == -1)
                    {
                        return;
                    }
                    // Drops everything before the first '{' so the deserializer sees only the
                    // table literal.
                    saveVarContent = saveVarContent.Substring(saveVarContent.IndexOf("{"));

                    var savedVarModel = luaSerializer.Deserialize<SavedVarModel>(saveVarContent);
                    var uploadingEntries = new List<ESOTradeEntry>();
                    var removingEntries = new List<ESOTradeEntry>();
                    var parsedEntries = new List<ESOTradeEntry>();
                    var guildInfoDict = new Dictionary<string, SelfGuildInfo>();
                    bool isModified = false;

                    foreach (var account in savedVarModel.Default.Keys)
                    {
                        LuaModels.AccountWideLuaModel accountModel = savedVarModel.Default[account].AccountWide;
                        SettingsLuaModel settings = accountModel.Settings;
                        // Accounts whose saved data is older than MinSupportedSavedVarVersion are
                        // skipped entirely.
                        if (accountModel.ActualVersion < Constants.MinSupportedSavedVarVersion)
                        {
                            continue;
                        }

                        DataLuaModel dataModel;
                        // Only the data block for the configured server region is used. Any other
                        // region value aborts the pass through the catch.
                        switch (Constants.ServerRegion)
                        {
                            case ServerRegion.NA:
                                dataModel = accountModel.NAData;
                                break;
                            case ServerRegion.EU:
                                dataModel = accountModel.EUData;
                                break;
                            default:
                                throw new Exception("Unknown Server Region");
                        }

                        if (settings.EnableAutoRecordStoreEntries && dataModel.AutoRecordEntries != null)
                        {
                            var uploadingAutoRecordEntries = new List<APIAutoRecordEntryModel>();
                            var unregisteredItemEntries = new HashSet<ESOTradeEntry>();
                            var guilds = dataModel.AutoRecordEntries.Guilds;
                            int batchCount = 0;

                            foreach (string guildStoreName in guilds.Keys)
                            {
                                var autoGuildEntry = guilds[guildStoreName];
                                int guildID = GetGuildID(guildStoreName);
                                // The kiosk location is recorded for every guild, including those
                                // without one, before the HasValue check decides whether to upload
                                // its entries.
                                this._guildInfoStore.RecordKioskLocationID(guildID, autoGuildEntry.KioskLocationID, autoGuildEntry.LastUpdate);
                                if (autoGuildEntry.KioskLocationID.HasValue)
                                {
                                    var results = APIAutoRecordEntryModel.ParseListFromLua(autoGuildEntry, guildID, guildStoreName, unregisteredItemEntries);
                                    uploadingAutoRecordEntries.AddRange(results);
                                }
                            }

                            // Sorted oldest first, so batches go out in time order and
                            // LatestAutoRecordDiscoverUnixTime rises batch by batch.
                            uploadingAutoRecordEntries = uploadingAutoRecordEntries.OrderBy(x => x.DiscoverUnixTime).ToList();
                            // Rounds up to the number of batches. For example, 250 entries with a
                            // batch size of 100 gives 2.5, rounded to 3 batches of 100, 100 and
                            // 50.
                            batchCount = (int)Math.Ceiling((float)uploadingAutoRecordEntries.Count / Constants.PostBatchSize);
                            isModified = isModified || batchCount > 0;
                            for (int i = 0; i < batchCount; i++)
                            {
                                if (_isStopping)
                                {
                                    break;
                                }
                                PostAutoRecordedEntry(uploadingAutoRecordEntries.Skip(i * Constants.PostBatchSize).Take(Constants.PostBatchSize));
                            }

                            // Uploads links only when unregistered items are fewer than a fifth of
                            // the entries and the client culture is "en". The fifth uses integer
                            // division: 23 entries gives 4, so at most 3 unregistered items
                            // qualify, and with fewer than 5 entries the limit is 0, so nothing is
                            // sent.
                            if (unregisteredItemEntries.Count < uploadingAutoRecordEntries.Count() / 5 && accountModel.ClientCulture.ToLower() == "en")
                            {
                                batchCount = (int)Math.Ceiling((float)unregisteredItemEntries.Count / Constants.PostBatchSize);
                                for (int i = 0; i < batchCount; i++)
                                {
                                    if (_isStopping)
                                    {
                                        break;
                                    }
                                    UploadUnregisteredItemLinks(unregisteredItemEntries.Skip(i * Constants.PostBatchSize).Take(Constants.PostBatchSize));
                                }
                            }
                        }

                        if (settings.EnableSelfEntriesUpload)
                        {
                            // Any account with self-upload enabled causes the listing comparison
                            // after the account loop.
                            isVerifyGuildKioskNeeded = true;
                            foreach (string storeName in dataModel.Guilds.Keys)
                            {
                                var guildSalesData = dataModel.Guilds[storeName];
                                int guildID = GetGuildID(storeName);
                                parsedEntries.AddRange(ESOTradeEntry.ParseFromLua(guildSalesData, storeName, guildID));
                                // When several accounts list the same guild, the kiosk ID replaces
                                // the stored one only if it differs and its LastUpdate is newer,
                                // so the most recent value wins.
                                if (!guildInfoDict.ContainsKey(storeName))
                                {
                                    var guildInfo = new SelfGuildInfo(storeName, guildSalesData.KioskLocationID, guildSalesData.LastUpdate);
                                    guildInfoDict.Add(storeName, guildInfo);
                                }
                                else
                                {
                                    var guildInfo = guildInfoDict[storeName];
                                    if (guildSalesData.KioskLocationID != guildInfo.KioskLocationID)
                                    {
                                        if (guildSalesData.LastUpdate > guildInfo.LastUpdateTimeStamp)
                                        {
                                            guildInfo.LastUpdateTimeStamp = guildSalesData.LastUpdate;
                                            guildInfo.KioskLocationID = guildSalesData.KioskLocationID;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // The comparison needs both a login and a successful fetch of current
                    // listings. Without a login, only a warning is shown.
                    if (isVerifyGuildKioskNeeded)
                    {
                        if (this.IsLoggedIn)
                        {
                            if (!this._hasRetrievedAllCurrentListings)
                            {
                                RetrieveAllCurrentListings();
                            }

                            if (this._hasRetrievedAllCurrentListings)
                            {
                                // Takes the server-side kiosk ID for each guild from the first
                                // cached listing with that guild name.
                                var serverGuildInfoDict = new Dictionary<string, SelfGuildInfo>();
                                foreach (var entry in this._currentListings)
                                {
                                    if (!string.IsNullOrEmpty(entry.GuildName) && !serverGuildInfoDict.ContainsKey(entry.GuildName))
                                    {
                                        var guildInfo = new SelfGuildInfo(entry.GuildName, entry.GuildKioskLocationID);
                                        serverGuildInfoDict.Add(entry.GuildName, guildInfo);
                                    }
                                }

                                var discoverTimeUpdateDict = new Dictionary<long, List<ESOTradeEntry>>();
                                // A copy, so matched entries can be removed without touching the
                                // cache.
                                var oldEntries = new List<ESOTradeEntry>(this._currentListings);
                                // Walks backwards so RemoveAt(i) does not shift indexes still to
                                // be visited. Each match uses up one old entry, so duplicates pair
                                // off one-to-one. A matched entry is not posted again. If its new
                                // time is more than 300 seconds later, the old entry is queued
                                // under the new time: old 1000 and new 1400 differ by 400 and are
                                // queued, while new 1200 differs by 200 and is ignored.
                                for (int i = parsedEntries.Count - 1; i >= 0; i--)
                                {
                                    var parsedEntry = parsedEntries[i];
                                    var oldEntry = oldEntries.FirstOrDefault(x => x.IsEntryEqual(parsedEntry));
                                    if (oldEntry != null)
                                    {
                                        oldEntries.Remove(oldEntry);
                                        parsedEntries.RemoveAt(i);
                                        long newTime = parsedEntry.DiscoverUnixTime;
                                        if (newTime - oldEntry.DiscoverUnixTime > 300)
                                        {
                                            if (!discoverTimeUpdateDict.ContainsKey(newTime))
                                            {
                                                discoverTimeUpdateDict.Add(newTime, new List<ESOTradeEntry>());
                                            }
                                            discoverTimeUpdateDict[newTime].Add(oldEntry);
                                        }
                                    }
                                    else
                                    {
                                        // Unmatched entries will be posted, so they take the
                                        // merged kiosk ID for their guild from guildInfoDict.
                                        parsedEntry.GuildKioskLocationID = guildInfoDict[parsedEntry.GuildName].KioskLocationID;
                                    }
                                }

                                // Parsed entries left without a match are new and get posted.
                                // Cached entries left without a match were no longer seen in the
                                // file and get deleted.
                                uploadingEntries.AddRange(parsedEntries);
                                removingEntries.AddRange(oldEntries);

                                // All deletion batches are sent before any post batch.
                                int batchCount = (int)Math.Ceiling((float)removingEntries.Count / Constants.PostBatchSize);
                                for (int i = 0; i < batchCount; i++)
                                {
                                    if (_isStopping)
                                    {
                                        break;
                                    }
                                    DeleteTrade(removingEntries.Skip(i * Constants.PostBatchSize).Take(Constants.PostBatchSize));
                                }

                                batchCount = (int)Math.Ceiling((float)uploadingEntries.Count / Constants.PostBatchSize);
                                isModified = isModified || batchCount > 0;
                                for (int i = 0; i < batchCount; i++)
                                {
                                    if (_isStopping)
                                    {
                                        break;
                                    }
                                    PostTrade(uploadingEntries.Skip(i * Constants.PostBatchSize).Take(Constants.PostBatchSize));
                                }

                                // Sends a kiosk update only for guilds that have server listings
                                // and local data with a different kiosk ID. The server-side values
                                // were captured before this pass's posts.
                                foreach (var serverGuildInfo in serverGuildInfoDict.Values)
                                {
                                    SelfGuildInfo savedGuildInfo;
                                    if (guildInfoDict.TryGetValue(serverGuildInfo.GuildName, out savedGuildInfo))
                                    {
                                        if (serverGuildInfo.KioskLocationID != savedGuildInfo.KioskLocationID)
                                        {
                                            UpdateGuildKioskID(savedGuildInfo);
                                        }
                                    }
                                }

                                if (discoverTimeUpdateDict.Count > 0)
                                {
                                    isModified = true;
                                    UpdatePostsDiscoverTime(discoverTimeUpdateDict);
                                }
                            }
                        }
                        else
                        {
                            SendMessage(StringResource.WarningSelfListSyncConditionNotMet, MessageType.Warning);
                        }
                    }

                    // True only if an auto-record batch, a post batch or a discover-time update
                    // happened. Deletions or kiosk updates alone do not trigger verification.
                    if (isModified)
                    {
                        VerifyGuildKioskID();
                    }
                    // Raised even when nothing changed. It is skipped on an early return or an
                    // exception.
                    DataSynced?.Invoke(this, DateTime.Now);
                }
                catch (Exception ex)
                {
                    Util.LogError(ex);
                    SendMessage(StringResource.MsgUnknownError, MessageType.Error);
                    // Sends the full exception text to the console as well as the generic error.
                    SendMessage(ex.ToString(), MessageType.Error);
                }
                finally
                {
                    UpdateIsBusy(false);
                }
            }
            // Persists LatestAutoRecordDiscoverUnixTime and any other changed settings. It is
            // reached only when the pass ran to the end or its exception was caught.
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Blocks the watcher's thread for five seconds before parsing. Overlapping events wait on
        /// the pass lock.
        /// </summary>
        private void SavedVarFile_Changed(object sender, FileSystemEventArgs e)
        {
            Thread.Sleep(5000);
            ParseAndUpload();
        }

        /// <summary>
        /// Checks the setting on every tick, so turning the option off stops refreshes while the
        /// timer keeps running.
        /// </summary>
        private void PriceTableTimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (Properties.Settings.Default.EnableItemPriceUpdate)
            {
                UpdatePriceTable();
            }
        }

        #endregion Client Functions

        /// <summary>
        /// Raises IsBusyChanged on every call, even when the value has not changed.
        /// </summary>
        private void UpdateIsBusy(bool isBusy)
        {
            this.IsBusy = isBusy;
            this.IsBusyChanged?.Invoke(this, isBusy);
        }

        /// <summary>
        /// Raises StatusChanged on every call on the calling thread, even when the value has not
        /// changed.
        /// </summary>
        private void UpdateStatus(string status)
        {
            this.Status = status;
            this.StatusChanged?.Invoke(this, status);
        }
    }
}
