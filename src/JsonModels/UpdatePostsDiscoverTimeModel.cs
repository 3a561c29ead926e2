/*
 * Pairs an array of trade IDs with a single discover timestamp.
 */
namespace ESOTradeDesktop.JsonModels
{
    public class UpdatePostsDiscoverTimeModel
    {
        public long[] TradeIDs { get; set; }

        public long DiscoverTimeStamp { get; set; }
    }
}
