/*
 * One region's data: scanned guilds keyed by string, plus auto-recorded entries.
 */
namespace ESOTradeDesktop.LuaModels
{
    using System.Collections.Generic;

    public class DataLuaModel
    {
        public Dictionary<string, SelfGuildLuaModel> Guilds { get; set; }

        public AutoRecordEntriesLuaModel AutoRecordEntries { get; set; }
    }
}
