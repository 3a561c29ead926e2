/*
 * A recorded listing that adds expire and discover times to the trade asset fields.
 */
namespace ESOTradeDesktop.LuaModels
{
    public class AutoListEntryLuaModel : TradeAssetLuaModel
    {
        public long ExpireTime { get; set; }

        public long DiscoverTime { get; set; }
    }
}
