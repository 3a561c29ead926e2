/*
 * Maps a string key to each guild's auto-recorded listings.
 */
namespace ESOTradeDesktop.LuaModels
{
    using System.Collections.Generic;

    public class AutoRecordEntriesLuaModel
    {
        public Dictionary<string, AutoGuildLuaModel> Guilds { get; set; }
    }
}
