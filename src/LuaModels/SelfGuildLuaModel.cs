/*
 * One guild's scanned entries with its kiosk location; ParseFromLua uses LastFullScan both for the
 * age check and as each entry's discover time.
 */
namespace ESOTradeDesktop.LuaModels
{
    using System.Collections.Generic;

    public class SelfGuildLuaModel
    {
        public int? KioskLocationID { get; set; }

        public List<TradeAssetLuaModel> Entries { get; set; }

        public long LastUpdate { get; set; }

        public long LastFullScan { get; set; }
    }
}
