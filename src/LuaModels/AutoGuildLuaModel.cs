/*
 * Auto-recorded listings for one guild, keyed by player name, with the guild's kiosk location and
 * last update time.
 */
namespace ESOTradeDesktop.LuaModels
{
    using System.Collections.Generic;

    public class AutoGuildLuaModel
    {
        public Dictionary<string, List<AutoListEntryLuaModel>> PlayerListings { get; set; }
        public int? KioskLocationID { get; set; }
        public long LastUpdate { get; set; }
    }
}
