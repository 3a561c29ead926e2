/*
 * Turns guild and listing records parsed from Lua into data-contract types for serialization, and
 * decides which of them are kept. ESOTradeEntry.ParseFromLua handles one guild's scanned entries,
 * while APIAutoRecordEntryModel.ParseListFromLua handles auto-recorded player listings and hands
 * those lacking an item ID to a set the caller supplies. An entry wraps an ESOTradeAsset, which
 * wraps an ESOItem that may carry a MasterWritInfo, and the Is...Equal methods compare down that
 * same chain. Potion effect arrays are sorted when built from Lua so later element-by-element
 * comparison does not depend on the order read.
 */
namespace ESOTradeDesktop.JsonModels
{
    using ESOTradeDesktop.LuaModels;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;

    /// <summary>
    /// Only members marked DataMember are serialized, so Name and ESOTradeEntry.ID live in memory
    /// but are left out of the output.
    /// </summary>
    [DataContract()]
    public class ESOItem
    {
        public string Name { get; set; }

        [DataMember()]
        public string ItemLink { get; set; }

        [DataMember()]
        public int? ID { get; set; }

        [DataMember()]
        public long UID { get; set; }

        [DataMember()]
        public int QualityID { get; set; }

        /// <summary>
        /// EmitDefaultValue = false leaves these nullable members out of the output when they are
        /// null.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int? Category2IDOverWrite { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public int? TraitID { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public int?[] PotionEffectIDs { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public MasterWritInfo MasterWritInfo { get; set; }

        [DataMember()]
        public int LevelTotal { get; set; }

        public ESOItem()
        {

        }

        /// <summary>
        /// Copies the Lua item field by field; Level becomes LevelTotal and PotionEffects becomes
        /// PotionEffectIDs.
        /// </summary>
        public ESOItem(TradeAssetLuaModel luaModel)
        {
            ItemLink = luaModel.ItemLink;
            Name = luaModel.Name;
            ID = luaModel.ID;
            UID = luaModel.UID;
            QualityID = luaModel.QualityID;
            Category2IDOverWrite = luaModel.Category2IDOverWrite;
            TraitID = luaModel.TraitID;
            LevelTotal = luaModel.Level;
            // The array reference is shared with the Lua model, so the sort below reorders
            // luaModel.PotionEffects too; nulls sort first, turning {5, null, 2} into {null, 2,
            // 5}.
            PotionEffectIDs = luaModel.PotionEffects;
            if (PotionEffectIDs != null) Array.Sort(PotionEffectIDs);
            if (luaModel.MasterWritInfo != null)
            {
                MasterWritInfo = new MasterWritInfo(luaModel.MasterWritInfo);
            }
        }

        /// <summary>
        /// Items match on UID alone, so two items with the same UID but different quality or trait
        /// count as equal; a null other throws NullReferenceException.
        /// </summary>
        public bool IsItemEqual(ESOItem other)
        {
            return UID == other.UID;
        }
    }

    [DataContract()]
    public class ESOTradeAsset
    {
        [DataMember()]
        public ESOItem Item { get; set; }

        [DataMember()]
        public int Amount { get; set; }

        [DataMember()]
        public int TotalPrice { get; set; }

        public ESOTradeAsset()
        {

        }

        public ESOTradeAsset(TradeAssetLuaModel luaModel)
        {
            Item = new ESOItem(luaModel);
            Amount = luaModel.Amount;
            TotalPrice = luaModel.TotalPrice;
        }

        /// <summary>
        /// Assets match when the items share a UID and both Amount and TotalPrice are identical.
        /// </summary>
        public bool IsAssetEqual(ESOTradeAsset other)
        {
            return Item.IsItemEqual(other.Item) && other.Amount == Amount && other.TotalPrice == TotalPrice;
        }
    }

    [DataContract()]
    public class MasterWritInfo
    {

        [DataMember(EmitDefaultValue = false)]
        public int? RequiredItemID { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public int? RequiredQualityID { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public int? RequiredTraitID { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public int? RequiredSetID { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public int? RequiredStyleID { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public int?[] RequiredPotioneEffectIDs { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public int? NumVoucher { get; set; }

        public MasterWritInfo()
        { }

        /// <summary>
        /// Copies each requirement and sorts the potion effect array in place, which also reorders
        /// the array held by the Lua model.
        /// </summary>
        public MasterWritInfo(MasterWritInfoLuaModel luaModel)
        {
            RequiredItemID = luaModel.RequiredItemID;
            RequiredQualityID = luaModel.RequiredQualityID;
            RequiredTraitID = luaModel.RequiredTraitID;
            RequiredSetID = luaModel.RequiredSetID;
            RequiredStyleID = luaModel.RequiredStyleID;
            RequiredPotioneEffectIDs = luaModel.RequiredPotionEffectIDs;
            NumVoucher = luaModel.NumVoucher;
            if (RequiredPotioneEffectIDs != null) Array.Sort(RequiredPotioneEffectIDs);
        }

        /// <summary>
        /// True only when no requirement is set; an empty potion effect array counts the same as
        /// null.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return !RequiredItemID.HasValue
                    && (RequiredPotioneEffectIDs == null || RequiredPotioneEffectIDs.Length == 0)
                    && !RequiredQualityID.HasValue
                    && !RequiredSetID.HasValue
                    && !RequiredStyleID.HasValue
                    && !RequiredTraitID.HasValue
                    && !NumVoucher.HasValue;
            }
        }

        /// <summary>
        /// Scalar requirements use nullable equality, so two nulls match while null against a value
        /// does not.
        /// </summary>
        public bool IsWritInfoEqual(MasterWritInfo other)
        {

            bool result = other.RequiredItemID == RequiredItemID
                    && other.RequiredQualityID == RequiredQualityID
                    && other.RequiredTraitID == RequiredTraitID
                    && other.RequiredSetID == RequiredSetID
                    && other.RequiredStyleID == RequiredStyleID
                    && other.NumVoucher == NumVoucher;

            // When only one side has an array, the two still match if that array is empty; for
            // example null and {} keep result, while null and {3} force false.
            if (other.RequiredPotioneEffectIDs != null && RequiredPotioneEffectIDs != null)
            {
                // SequenceEqual is order-sensitive, which is why the Lua-based constructor sorts
                // this array.
                result = result && other.RequiredPotioneEffectIDs.SequenceEqual(RequiredPotioneEffectIDs);
            }
            else if ((other.RequiredPotioneEffectIDs != null && other.RequiredPotioneEffectIDs.Length != 0)
                || (RequiredPotioneEffectIDs != null && RequiredPotioneEffectIDs.Length != 0))
            {
                result = false;
            }

            return result;
        }
    }

    [DataContract()]
    public class ESOTradeEntry
    {
        public long? ID { get; set; }

        [DataMember()]
        public ESOTradeAsset TradeAsset { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string GuildName { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public int? GuildKioskLocationID { get; set; }

        [DataMember()]
        public long DiscoverUnixTime { get; set; }

        [DataMember()]
        public int? GuildID { get; set; }

        public ESOTradeEntry()
        {

        }

        /// <summary>
        /// Used by ParseFromLua and by the derived constructor, which pass in the discover time
        /// stored as DiscoverUnixTime.
        /// </summary>
        protected ESOTradeEntry(TradeAssetLuaModel tradeAssetLuaModel, int guildID, string guildName, int? guildKioskLocationID, long discoverTime)
        {
            TradeAsset = new ESOTradeAsset(tradeAssetLuaModel);
            GuildName = guildName;
            GuildID = guildID;
            GuildKioskLocationID = guildKioskLocationID;
            DiscoverUnixTime = discoverTime;
        }

        /// <summary>
        /// Entries match on GuildID and asset; guild name, kiosk location and discover time do not
        /// take part.
        /// </summary>
        public bool IsEntryEqual(ESOTradeEntry other)
        {
            return GuildID == other.GuildID
                && TradeAsset.IsAssetEqual(other.TradeAsset);
        }

        /// <summary>
        /// Keeps an entry only when the guild's last full scan is at most 604800 old, its UID is
        /// nonzero and its item ID is set; each kept entry takes LastFullScan as its discover time.
        /// A null Entries list makes the foreach throw.
        /// </summary>
        public static IEnumerable<ESOTradeEntry> ParseFromLua(SelfGuildLuaModel luaModel, string guildName, int guildID)
        {
            List<ESOTradeEntry> list = new List<ESOTradeEntry>();
            foreach (TradeAssetLuaModel luaNode in luaModel.Entries) {
                // The age test uses the same LastFullScan for every entry, so a stale scan empties
                // the whole list: now 1000000 against LastFullScan 300000 gives 700000, above
                // 604800.
                long now = Util.UtcDateTimeToTimeStamp(DateTime.UtcNow);
                long lastFullScanTimeStamp = luaModel.LastFullScan;
                if (now - lastFullScanTimeStamp <= 604800L &&
                    luaNode.UID != 0) // get only entries with UID properly encoded.
                {
                    ESOTradeEntry esoTradeEntry = new ESOTradeEntry(luaNode, guildID, guildName, luaModel.KioskLocationID, lastFullScanTimeStamp);
                    if (esoTradeEntry.TradeAsset.Item.ID.HasValue) // only entries with ItemID are needed
                    {
                        list.Add(esoTradeEntry);
                    }
                }
            }

            return list;
        }
    }

    [DataContract]
    public class APIAutoRecordEntryModel : ESOTradeEntry
    {
        /// <summary>
        /// Set from the PlayerListings key the listing was found under.
        /// </summary>
        [DataMember]
        public string PlayerID { get; private set; }

        [DataMember]
        public long ExpireUnixTime { get; set; }

        /// <summary>
        /// Unlike scanned entries, the discover time comes from the listing itself.
        /// </summary>
        private APIAutoRecordEntryModel(AutoListEntryLuaModel autoRecordedEntry, string playerID, int guildID, string guildName, int? guildKioskLocationID)
            : base(autoRecordedEntry, guildID, guildName, guildKioskLocationID, autoRecordedEntry.DiscoverTime)
        {
            long rawExpireTime = autoRecordedEntry.ExpireTime;
            // Rounds the expire time down to a multiple of 10, so 1234567 becomes 1234560.
            ExpireUnixTime = rawExpireTime - (rawExpireTime % 10);
            PlayerID = playerID;
        }

        /// <summary>
        /// Keeps listings that pass every check and returns those with an item ID, adding the rest
        /// to entriesWithoutItemID, which must not be null; listings failing a check are dropped.
        /// </summary>
        public static List<APIAutoRecordEntryModel> ParseListFromLua(AutoGuildLuaModel autoGuildLuaNode, int guildID, string guildName, HashSet<ESOTradeEntry> entriesWithoutItemID)
        {
            // Read once so every listing in the guild is judged against the same instant.
            long now = Util.UtcDateTimeToTimeStamp(DateTime.UtcNow);
            List<APIAutoRecordEntryModel> list = new List<APIAutoRecordEntryModel>();
            Dictionary<string, List<AutoListEntryLuaModel>> dict = autoGuildLuaNode.PlayerListings;
            foreach (string playerName in dict.Keys)
            {
                foreach (AutoListEntryLuaModel luaNode in dict[playerName])
                {
                    // Besides the newest-sent check, a listing must not be past its rounded expire
                    // time, must not be discovered after now, and must be at most 21600 old; with
                    // now 100000, discover 80000 passes at 20000 old while 70000 fails at 30000.
                    APIAutoRecordEntryModel apiNode = new APIAutoRecordEntryModel(luaNode, playerName, guildID, guildName, autoGuildLuaNode.KioskLocationID);
                    // The stored LatestAutoRecordDiscoverUnixTime marks the newest time already
                    // sent, and the strict comparison stops a listing at exactly that time from
                    // being sent again.
                    if (apiNode.DiscoverUnixTime > Properties.Settings.Default.LatestAutoRecordDiscoverUnixTime
                        && now <= apiNode.ExpireUnixTime
                        && apiNode.DiscoverUnixTime <= now
                        && (now - apiNode.DiscoverUnixTime) <= 21600
                        && apiNode.TradeAsset.Item.UID != 0) // only entries with valid UID will be posted
                    {
                        if (!apiNode.TradeAsset.Item.ID.HasValue )
                        {
                            entriesWithoutItemID.Add(apiNode);
                        }
                        else
                        {
                            list.Add(apiNode);
                        }
                    }
                }
            }

            return list;
        }
    }
}
